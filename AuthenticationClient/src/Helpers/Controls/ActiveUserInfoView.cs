/*
 * Shows eight labelled text rows for one credential, each value label bound to one of this view's
 * own bindable string properties so that a page can bind credential data to it. The constructor
 * builds the rows through Add, which ties each value label to its property by name and styles both
 * labels from dynamic resources. Create gives every property the same string type and an empty
 * default.
 */
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// One credential of a card: a heading and a value for each of its texts.
/// </summary>
public class ActiveUserInfoView : ContentView
{
    /// <summary>
    /// Each property is registered under its CLR property's name. Add binds by that name, so
    /// renaming only one side leaves that row's value blank.
    /// </summary>
    public static readonly BindableProperty NameTextProperty = Create(nameof(NameText));
    public static readonly BindableProperty IdentityTextProperty = Create(nameof(IdentityText));
    public static readonly BindableProperty IssuerTextProperty = Create(nameof(IssuerText));
    public static readonly BindableProperty IssuerOrganisationTextProperty = Create(nameof(IssuerOrganisationText));
    public static readonly BindableProperty CreatedTextProperty = Create(nameof(CreatedText));
    public static readonly BindableProperty ExpireTextProperty = Create(nameof(ExpireText));
    public static readonly BindableProperty StatusTextProperty = Create(nameof(StatusText));
    public static readonly BindableProperty LevelOfAssuranceTextProperty = Create(nameof(LevelOfAssuranceText));

    public ActiveUserInfoView()
    {
        // Rows appear top to bottom in the order of the Add calls below. Headings are read from
        // the language resources once, when the view is built.
        var rows = new VerticalStackLayout { Spacing = 4 };
        Add(rows, Lang.Credential_Name, NameTextProperty);
        Add(rows, Lang.Credential_Identity, IdentityTextProperty);
        Add(rows, Lang.Credential_Issuer, IssuerTextProperty);
        Add(rows, Lang.Credential_Organisation, IssuerOrganisationTextProperty);
        Add(rows, Lang.Credential_Created, CreatedTextProperty);
        Add(rows, Lang.Credential_Expires, ExpireTextProperty);
        Add(rows, Lang.Credential_Status, StatusTextProperty);
        Add(rows, Lang.Credential_LevelOfAssurance, LevelOfAssuranceTextProperty);
        Content = rows;
    }

    public string NameText { get => (string)GetValue(NameTextProperty); set => SetValue(NameTextProperty, value); }
    public string IdentityText { get => (string)GetValue(IdentityTextProperty); set => SetValue(IdentityTextProperty, value); }
    public string IssuerText { get => (string)GetValue(IssuerTextProperty); set => SetValue(IssuerTextProperty, value); }
    public string IssuerOrganisationText { get => (string)GetValue(IssuerOrganisationTextProperty); set => SetValue(IssuerOrganisationTextProperty, value); }
    public string CreatedText { get => (string)GetValue(CreatedTextProperty); set => SetValue(CreatedTextProperty, value); }
    public string ExpireText { get => (string)GetValue(ExpireTextProperty); set => SetValue(ExpireTextProperty, value); }
    public string StatusText { get => (string)GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }
    public string LevelOfAssuranceText { get => (string)GetValue(LevelOfAssuranceTextProperty); set => SetValue(LevelOfAssuranceTextProperty, value); }

    /// <summary>
    /// With the empty-string default, an unbound row shows its heading and a blank value rather
    /// than null.
    /// </summary>
    private static BindableProperty Create(string name) => BindableProperty.Create(name, typeof(string), typeof(ActiveUserInfoView), string.Empty);

    private void Add(Layout rows, string heading, BindableProperty property)
    {
        var value = new Label();
        // The binding's source is this view itself, not its BindingContext, so the label follows
        // this view's property whatever context the page sets.
        value.SetBinding(Label.TextProperty, new Binding(property.PropertyName, source: this));
        // Dynamic resources keep both styles in step if the app's resource dictionaries are
        // replaced later.
        value.SetDynamicResource(StyleProperty, "BodyTextStyle");
        var title = new Label { Text = heading };
        title.SetDynamicResource(StyleProperty, "ParagraphHeadingStyle");
        rows.Add(new HorizontalStackLayout { Spacing = 8, Children = { title, value } });
    }
}

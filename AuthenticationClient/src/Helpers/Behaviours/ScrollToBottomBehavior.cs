/*
 * Keeps a FadeScrollView's IsScrolledToBottom flag in step with how far its content is scrolled.
 * Attaching subscribes to the view's Scrolled and PropertyChanged events, and detaching removes
 * the same two handlers. Both steps throw NotSupportedException for any other element type. Scroll
 * events can set the flag to true or false, while property changes can only set it to true.
 */
using System.ComponentModel;
using AuthenticationClient.Helpers.Controls;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Helpers.Behaviours
{
    public class ScrollToBottomBehavior : Behavior<VisualElement>
    {
        /// <summary>
        /// Tolerance in device-independent units: being within this distance of the end counts as
        /// being at the bottom.
        /// </summary>
        private const double OffsetToBottom = 20.0;

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);

            if (bindable is not FadeScrollView scrollView)
            {
                throw new NotSupportedException("This control does not support this behavior");
            }

            scrollView.Scrolled += ScrollViewIsScrolled;
            scrollView.PropertyChanged += HeightPropertyChanged;
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            base.OnDetachingFrom(bindable);

            if (bindable is not FadeScrollView scrollView)
            {
                throw new NotSupportedException("This control does not support this behavior");
            }

            scrollView.Scrolled -= ScrollViewIsScrolled;
            scrollView.PropertyChanged -= HeightPropertyChanged;
        }

        private void ScrollViewIsScrolled(object sender, ScrolledEventArgs scrolledEventArgs)
        {
            var scrollView = sender as FadeScrollView;
            // The scroll offset at the very end is the content height minus the visible height.
            // With 1000 of content in a 400-high view, that is 600.
            var distanceFromBottom = scrollView.ContentSize.Height - scrollView.Height;
            // With a 600 maximum, ScrollY 580 gives 600 > 600, which is false, so the flag becomes
            // true. ScrollY 579 gives 600 > 599, so it becomes false.
            scrollView.IsScrolledToBottom = !(distanceFromBottom > scrolledEventArgs.ScrollY + OffsetToBottom);
        }

        /// <summary>
        /// Runs on every property change, not only height changes, so the check is repeated
        /// whenever anything on the view changes.
        /// </summary>
        private void HeightPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            var scrollView = sender as FadeScrollView;

            // Without this early return, content with no size would give 0 minus the height, which
            // is at most 20, and would wrongly mark the view as at the bottom.
            if (scrollView.ContentSize.IsZero)
            {
                return;
            }

            var distanceFromBottom = scrollView.ContentSize.Height - scrollView.Height;
            // Content that fits, or overflows by at most 20, cannot be scrolled further, so it
            // counts as at the bottom. This path never clears the flag.
            if (distanceFromBottom <= OffsetToBottom)
            {
                scrollView.IsScrolledToBottom = true;
            }
        }
    }
}

/*
 * Checks the app's own SecureString type and SecureStringHelper: edits, copies, capacity and state
 * limits, comparison, character checks and random generation. Contents are read back through
 * ProcessSecureString, which hands the characters to a callback as bytes.
 */
using Common.Helpers;
using Common.Models;

namespace Security.Tests.Common;

public class SecureStringTests
{
    /// <summary>
    /// Decodes the bytes as ASCII, which covers the digits and printable characters used in these
    /// tests.
    /// </summary>
    private static string Read(SecureString secure) => SecureStringHelper.ProcessSecureString(secure, bytes => System.Text.Encoding.ASCII.GetString(bytes));

    [Fact]
    public void EditsKeepTheContent()
    {
        // "1245" with '3' inserted at 2 is "12345"; removing index 0 gives "2345"; setting index 0
        // to '9' gives "9345".
        var secure = SecureStringHelper.ToSecureString("1245");
        secure.InsertAt(2, '3');
        secure.RemoveAt(0);
        secure.SetAt(0, '9');
        Assert.Equal("9345", Read(secure));
        Assert.False(secure.IsEmpty);

        // The copy is independent: clearing the original leaves it readable with the same content.
        var copy = secure.Copy();
        secure.Clear();
        Assert.True(secure.IsEmpty);
        Assert.Equal("9345", Read(copy));
    }

    [Fact]
    public void ManyEditsNeverReadAsEmpty()
    {
        // Repeats creation and reading 300 times so that an occasional empty read would show up.
        for (int i = 0; i < 300; i++)
        {
            var secure = SecureStringHelper.ToSecureString("123456");
            Assert.False(secure.IsEmpty);
            Assert.Equal("123456", Read(secure));
        }
    }

    [Fact]
    public void LimitsAndStatesAreEnforced()
    {
        var full = SecureStringHelper.ToSecureString(new string('7', 16));
        // Sixteen characters is the capacity; one more append throws IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => full.AppendChar('1'));
        // Index 16 is one past the last character of a sixteen-character string.
        Assert.Throws<ArgumentOutOfRangeException>(() => full.RemoveAt(16));
        // A NUL character cannot be appended, even to an empty string.
        Assert.Throws<ArgumentException>(() => new SecureString().AppendChar('\0'));
        // Index 3 lies beyond the end of a two-character string.
        Assert.Throws<ArgumentOutOfRangeException>(() => SecureStringHelper.ToSecureString("12").InsertAt(3, '1'));

        full.MakeReadOnly();
        Assert.Throws<InvalidOperationException>(() => full.AppendChar('1'));
        full.Dispose();
        // A second Dispose does not throw; only use after disposal does.
        full.Dispose();
        Assert.Throws<ObjectDisposedException>(() => full.IsEmpty);
    }

    [Fact]
    public void HelperComparesAndChecksCharacters()
    {
        Assert.True(SecureStringHelper.ToSecureString("1234").IsSecureStringEqual(SecureStringHelper.ToSecureString("1234")));
        Assert.False(SecureStringHelper.ToSecureString("1234").IsSecureStringEqual(SecureStringHelper.ToSecureString("1235")));
        Assert.False(SecureStringHelper.ToSecureString("1234").IsSecureStringEqual(SecureStringHelper.ToSecureString("12345")));
        // Two nulls compare equal, but null never equals an existing string, even an empty one.
        Assert.True(SecureStringHelper.IsSecureStringEqual(null, null));
        Assert.False(SecureStringHelper.IsSecureStringEqual(null, new SecureString()));

        Assert.True(SecureStringHelper.ToSecureString("0987").SecureStringContainsOnly(SecureStringHelper.NumericalCharacters));
        Assert.False(SecureStringHelper.ToSecureString("09a7").SecureStringContainsOnly(SecureStringHelper.NumericalCharacters));
        // An empty string does not count as containing only digits.
        Assert.False(new SecureString().SecureStringContainsOnly(SecureStringHelper.NumericalCharacters));

        var random = Read(SecureStringHelper.GenerateRandomSecureString(16));
        Assert.Equal(16, random.Length);
        // Each generated character falls between 33 and 125 inclusive.
        Assert.All(random, c => Assert.InRange(c, (char)33, (char)125));
        Assert.Throws<ArgumentException>(() => SecureStringHelper.GenerateRandomSecureString(0));
    }
}

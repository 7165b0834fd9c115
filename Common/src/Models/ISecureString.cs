/*
 * Contract for a character buffer whose Copy returns a SecureString; FillBytes takes its byte
 * array by ref, so an implementation may replace the array.
 */
namespace Common.Models;

public interface ISecureString
{
    bool IsEmpty { get; }

    void AppendChar(char character);
    void Clear();
    SecureString Copy();
    void Dispose();
    bool IsReadOnly();
    void MakeReadOnly();
    void InsertAt(int index, char character);
    void RemoveAt(int index);
    void SetAt(int index, char character);
    void FillBytes(ref byte[] bytes);
}

using System.Numerics;

namespace Melteria.Ris.OrderService;

/// <summary>
/// A DICOM unique identifier, such as a Study Instance UID.
/// </summary>
public record DicomUid(string Value)
{
    /// <summary>
    /// A new UID under the root 2.25, whose remainder is a random UUID read as one decimal number
    /// (at most 44 characters, within DICOM's 64).
    /// </summary>
    public static DicomUid Generate() => new($"2.25.{new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true)}");
}

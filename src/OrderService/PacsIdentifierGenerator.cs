using System.Security.Cryptography;
using System.Text;

namespace Melteria.Ris.OrderService;

/// <summary>
/// Derives the short identifiers that a PACS keeps for a patient and a study. The same inputs
/// always give the same identifier.
/// </summary>
public class PacsIdentifierGenerator(string patientCode, params string[] studyParts)
{
    /// <summary>
    /// DICOM's Study ID (SH) holds at most 16 characters.
    /// </summary>
    private const int StudyIdLength = 16;

    /// <summary>
    /// Kept as short as the Study ID, well within the 64 characters of DICOM's Patient ID (LO).
    /// </summary>
    private const int PatientIdLength = 16;

    public string HashStudy() => Hash(string.Join("|", [patientCode, .. studyParts]), StudyIdLength);

    public string HashPatient() => Hash(patientCode, PatientIdLength);

    private static string Hash(string value, int length) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..length];
}

using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Xunit;

namespace Melteria.Ris.Tests;

public class WorklistRuleTests
{
    [Fact]
    public void An_accession_number_has_ten_digits_with_the_suffix_at_its_end()
    {
        var plain = OrderServiceWorklistValueObject.Create(LateralityEnum.Left, "P-1", 0);
        var suffixed = OrderServiceWorklistValueObject.Create(LateralityEnum.Left, "P-1", 12);

        Assert.Matches("^[0-9]{10}$", plain.AccessionNumber);
        Assert.Matches("^[0-9]{8}12$", suffixed.AccessionNumber);
        Assert.NotEqual(plain.StudyUid, suffixed.StudyUid);
        Assert.Matches(@"^2\.25\.[0-9]{1,39}$", plain.StudyUid.Value);
        Assert.Equal(plain.DicomPatientId, suffixed.DicomPatientId);
        Assert.NotEqual(plain.DicomStudyId, suffixed.DicomStudyId);
        Assert.All([plain.DicomStudyId, plain.DicomPatientId], id => Assert.InRange(id.Length, 1, 16));
        Assert.Equal((WorkListItemStatusEnum.Scheduled, StudyStatus.Scheduled), (plain.WorkListItemStatus, plain.StudyStatus));
    }
}

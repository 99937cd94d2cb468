using Melteria.Ris.Enums;
using Melteria.Ris.UserShift;
using Xunit;

namespace Melteria.Ris.Tests;

public class UserShiftRuleTests
{
    [Fact]
    public async Task Closing_a_shift_with_a_count_records_the_variance_against_the_system_total()
    {
        var manager = new UserShiftManager(null!);
        var counted = UserShiftEntity.CreateNew(Guid.NewGuid());
        var uncounted = UserShiftEntity.CreateNew(Guid.NewGuid());

        await manager.EndShiftAsync(counted, 1000, countedAmount: 950);
        await manager.EndShiftAsync(uncounted, 1000);

        Assert.Equal((ShiftStatusEnum.Closed, -50m), (counted.Status, counted.VarianceAmount));
        Assert.Null(uncounted.VarianceAmount);
    }
}

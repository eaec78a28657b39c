namespace SystemMigration.Services;

/// <summary>
/// Count is the number of logical processors; the speed is the average maximum clock speed.
/// </summary>
public class ProcessorInfo
{
    public int Count { get; init; }
    public int AvgSpeedInMhz { get; init; }
}

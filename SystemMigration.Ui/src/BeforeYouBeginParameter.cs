namespace SystemMigration.Ui
{
    /// <summary>
    /// Before You Begin ui parameters.
    /// </summary>
    public record BeforeYouBeginParameter
    {
        /// <summary>
        /// Init-only, so results are fixed once built; unset checks read false.
        /// </summary>
        public bool IsOnBatteryPower { get; init; }
        public bool IsAutoUpdateEnabled { get; init; }
        public bool IsFirewallActive { get; init; }
    }
}

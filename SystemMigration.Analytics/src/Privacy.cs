namespace SystemMigration.Analytics {
    public static class Privacy {
        /// <summary>
        /// Rounds to the given significant figures: 0.04567 with 2 becomes 0.046, and 98765 becomes
        /// 99000. Zero, NaN and infinity give 0.
        /// </summary>
        public static double Round(double value, int significantFigures) {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value)) {
                return 0;
            }

            // Normalize value to be between 0 and 1, reducing it by orders of magnitude until
            // there's one leading zero
            decimal normalizer = (decimal)Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1);

            // Significantly reduce value to the number of sig figs we care about, then put it back in order
            // of magnitude it started as
            return (double)(Math.Round((decimal)value / normalizer, significantFigures, MidpointRounding.AwayFromZero) * normalizer);
        }
    }
}

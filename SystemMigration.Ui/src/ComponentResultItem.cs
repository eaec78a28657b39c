/*
 * One row of the per-component result list that DoneViewModel builds; IsLast flags the final row.
 */
namespace SystemMigration.Ui
{
    public class ComponentResultItem
    {
        public string Name { get; set; }
        public bool HasError { get; set; }
        public string ErrorDetails { get; set; }
        public bool IsLast { get; set; }
    }
}

/*
 * Gives navigation a write-only, contravariant setter for passing a view model its input.
 */
namespace SystemMigration.Ui
{
    public interface IParameterReceiver<in TParameter>
    {
        TParameter Parameter { set; }
    }
}

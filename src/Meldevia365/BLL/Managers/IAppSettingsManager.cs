/*
 * Interface for settings access; as declared it has no members.
 */
namespace Meldevia365.BLL.Managers
{
    public interface IAppSettingsManager
    {
    }
}

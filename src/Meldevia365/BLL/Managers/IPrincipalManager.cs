/*
 * Resolves the stored principal for the currently signed-in user.
 */
using Meldevia365.BLL.Objects;

namespace Meldevia365.BLL.Managers
{
    public interface IPrincipalManager
    {
        PrincipalDto GetCurrentPrincipal();
    }
}

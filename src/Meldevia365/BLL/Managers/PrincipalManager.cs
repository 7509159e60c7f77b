/*
 * Maps the signed-in user given at construction to a stored Principal row, and creates that row on
 * the first lookup that finds none. GetCurrentPrincipal matches on LoginName and returns a new
 * PrincipalDto built from the stored entity, not the DTO it was given.
 */
using System.Linq;
using Meldevia365.BLL.Objects;
using Meldevia365.DAL.EF.DAL;
using Meldevia365.DAL.UnitOfWork;

namespace Meldevia365.BLL.Managers
{
    public class PrincipalManager : IPrincipalManager
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly PrincipalDto _signedInUser;

        public PrincipalManager(IUnitOfWork unitOfWork, PrincipalDto signedInUser)
        {
            _unitOfWork = unitOfWork;
            _signedInUser = signedInUser;
        }

        public PrincipalDto GetCurrentPrincipal()
        {
            IRepository<Principal> repository = _unitOfWork.GetRepository<Principal>();
            // Matching is by LoginName only; on a match, the stored display name, email and type
            // are returned even if the signed-in user's values differ.
            Principal principal = repository.Query().FirstOrDefault(p => p.LoginName == _signedInUser.LoginName);
            if (principal == null)
            {
                principal = new Principal
                {
                    Type = _signedInUser.Type,
                    DisplayName = _signedInUser.DisplayName,
                    LoginName = _signedInUser.LoginName,
                    Email = _signedInUser.Email
                };
                repository.Add(principal);
                // This save also writes every other pending change in the shared context, and it
                // fills the generated PrincipalID that the returned DTO carries.
                _unitOfWork.SaveChanges();
            }
            return new PrincipalDto
            {
                PrincipalID = principal.PrincipalID,
                Type = principal.Type,
                DisplayName = principal.DisplayName,
                LoginName = principal.LoginName,
                Email = principal.Email
            };
        }
    }
}

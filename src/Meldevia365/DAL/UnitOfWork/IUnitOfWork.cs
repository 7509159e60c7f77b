/*
 * Hands out repositories and commits their pending changes together.
 */
namespace Meldevia365.DAL.UnitOfWork
{
    public interface IUnitOfWork
    {
        IRepository<T> GetRepository<T>() where T : class;

        void SaveChanges();
    }
}

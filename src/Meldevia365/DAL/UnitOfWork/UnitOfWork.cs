/*
 * Shares one DbContext among all the repositories it creates, so SaveChanges writes every
 * repository's pending changes at once.
 */
using Microsoft.EntityFrameworkCore;

namespace Meldevia365.DAL.UnitOfWork
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly DbContext _context;

        public UnitOfWork(DbContext context)
        {
            _context = context;
        }

        public IRepository<T> GetRepository<T>() where T : class
        {
            // A new lightweight wrapper per call; the tracking state lives in the shared context.
            return new Repository<T>(_context);
        }

        public void SaveChanges()
        {
            _context.SaveChanges();
        }
    }
}

/*
 * Wraps one DbSet of a context. Add and Delete only change tracking state, and nothing reaches the
 * database until the context is saved.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Meldevia365.DAL.UnitOfWork
{
    public class Repository<T> : IRepository<T> where T : class
    {
        private readonly DbSet<T> _set;

        public Repository(DbContext context)
        {
            _set = context.Set<T>();
        }

        public IQueryable<T> Query(params Expression<Func<T, object>>[] includes)
        {
            // Each include is chained onto the query in turn; with no includes, the DbSet itself
            // is returned as the query.
            return includes.Aggregate((IQueryable<T>)_set, (query, include) => query.Include(include));
        }

        public IQueryable<T> QueryStrings(params string[] includes)
        {
            return includes.Aggregate((IQueryable<T>)_set, (query, include) => query.Include(include));
        }

        public void Add(T entity)
        {
            _set.Add(entity);
        }

        public void Delete(T entity)
        {
            _set.Remove(entity);
        }
    }
}

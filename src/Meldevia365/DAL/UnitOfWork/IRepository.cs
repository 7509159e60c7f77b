/*
 * Generic access to one entity type: queries with optional eager loading by expression or by path
 * string, plus add and delete.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Meldevia365.DAL.UnitOfWork
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Query(params Expression<Func<T, object>>[] includes);

        IQueryable<T> QueryStrings(params string[] includes);

        void Add(T entity);

        void Delete(T entity);
    }
}

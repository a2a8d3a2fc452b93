// Stand-in for Z.EntityFramework.Plus.EF6, not served here: only IncludeOptimized (collection navigation with a
// filter), as called by ControlDeAccesoWCF's Service1:
//   context.Socios.Where(...).IncludeOptimized(y => y.Recibos.Where(r => ...)).AsNoTracking().ToList()
// The parents come back with the navigation collection holding only the children the filter keeps.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.EntityFramework.Plus
{
    public static class QueryIncludeOptimizedExtensions
    {
        /// <summary>
        /// Loads the parents with the navigation named in navigationPath (x => x.Items, optionally x => x.Items.Where(...))
        /// through EF's Include, then sets each parent's collection to the children the expression keeps.
        /// </summary>
        public static IQueryable<T> IncludeOptimized<T, TChild>(this IQueryable<T> query,
            Expression<Func<T, IEnumerable<TChild>>> navigationPath)
            where T : class
            where TChild : class
        {
            var body = navigationPath.Body;
            while (body is MethodCallExpression)
                body = ((MethodCallExpression)body).Arguments[0];
            var navigation = (PropertyInfo)((MemberExpression)body).Member;
            var children = navigationPath.Compile();
            var parents = query.Include(navigation.Name).AsNoTracking().ToList();
            foreach (var parent in parents)
                navigation.SetValue(parent, children(parent).ToList());
            return parents.AsQueryable();
        }
    }
}

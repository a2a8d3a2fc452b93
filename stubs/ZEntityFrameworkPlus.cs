// Stand-in for Z.EntityFramework.Plus.EF6, not served here: only IncludeOptimized (collection navigation with a
// filter), as called by ControlDeAccesoWCF's Service1:
//   context.Socios.Where(...).IncludeOptimized(y => y.Recibos.Where(r => ...)).AsNoTracking().ToList()
// The parents come back with the navigation collection holding only the children the filter keeps (tracked or
// AsNoTracking, proxies or not), and the collection is marked loaded so lazy loading does not add the rest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.EntityFramework.Plus
{
    public static class QueryIncludeOptimizedExtensions
    {
        /// <summary>
        /// Includes the children selected by navigationPath (a collection navigation of T, optionally filtered with
        /// Where: x => x.Items.Where(i => ...)). Deferred: runs when enumerated, in one EF query.
        /// </summary>
        public static IQueryable<T> IncludeOptimized<T, TChild>(this IQueryable<T> query,
            Expression<Func<T, IEnumerable<TChild>>> navigationPath)
            where T : class
            where TChild : class
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (navigationPath == null)
                throw new ArgumentNullException("navigationPath");
            var existing = query as IncludeOptimizedQuery<T>;
            var includes = existing != null ? existing.Includes.ToList() : new List<IIncludeOptimizedPath<T>>();
            includes.Add(new IncludeOptimizedPath<T, TChild>(navigationPath));
            return new IncludeOptimizedQuery<T>(existing != null ? existing.Source : query, includes);
        }
    }

    internal interface IIncludeOptimizedPath<T> where T : class
    {
        /// <summary>Runs source with this include and returns the parents with their filtered children.</summary>
        List<T> Load(IQueryable<T> source);

        /// <summary>Fills the collection of already materialized parents (further includes on the same query).</summary>
        void LoadInto(IQueryable<T> source, List<T> parents);
    }

    /// <summary>One filtered collection include: parses x => x.Nav[.Where(...)...] and loads it with EF.</summary>
    internal sealed class IncludeOptimizedPath<T, TChild> : IIncludeOptimizedPath<T>
        where T : class
        where TChild : class
    {
        private readonly Expression<Func<T, IEnumerable<TChild>>> _path;
        private readonly PropertyInfo _navigation;

        public IncludeOptimizedPath(Expression<Func<T, IEnumerable<TChild>>> path)
        {
            _path = path;
            _navigation = FindNavigation(path);
        }

        public List<T> Load(IQueryable<T> source)
        {
            var pairs = source.Select(Projection()).ToList();
            var context = IncludeOptimizedContext.Find(source);
            var parents = new List<T>(pairs.Count);
            foreach (var pair in pairs)
            {
                Attach(context, pair.Parent, pair.Children);
                parents.Add(pair.Parent);
            }
            return parents;
        }

        public void LoadInto(IQueryable<T> source, List<T> parents)
        {
            // The same query again with this include; rows are matched to the parents already materialized by
            // reference (tracked queries resolve to the same instances) or else by entity key.
            var pairs = source.Select(Projection()).ToList();
            var context = IncludeOptimizedContext.Find(source);
            var byKey = new Dictionary<EntityKey, T>();
            if (context != null)
            {
                foreach (var parent in parents)
                {
                    var key = IncludeOptimizedContext.KeyOf(context, parent);
                    if (key != null && !byKey.ContainsKey(key))
                        byKey.Add(key, parent);
                }
            }
            foreach (var pair in pairs)
            {
                T target = parents.FirstOrDefault(p => ReferenceEquals(p, pair.Parent));
                if (target == null && context != null)
                {
                    var key = IncludeOptimizedContext.KeyOf(context, pair.Parent);
                    if (key != null)
                        byKey.TryGetValue(key, out target);
                }
                if (target != null)
                    Attach(context, target, pair.Children);
            }
        }

        private Expression<Func<T, IncludeOptimizedPair<T, TChild>>> Projection()
        {
            // p => new IncludeOptimizedPair<T, TChild> { Parent = p, Children = <path body> }
            var parameter = _path.Parameters[0];
            var pairType = typeof(IncludeOptimizedPair<T, TChild>);
            var body = Expression.MemberInit(
                Expression.New(pairType),
                Expression.Bind(pairType.GetProperty("Parent"), parameter),
                Expression.Bind(pairType.GetProperty("Children"), _path.Body));
            return Expression.Lambda<Func<T, IncludeOptimizedPair<T, TChild>>>(body, parameter);
        }

        private void Attach(ObjectContext context, T parent, IEnumerable<TChild> children)
        {
            if (parent == null)
                return;
            // Mark the related end loaded first: reading a lazy-loading proxy's collection would load every child.
            IncludeOptimizedContext.MarkLoaded(context, parent, _navigation.Name);

            var current = _navigation.GetValue(parent, null);
            var collection = current as ICollection<TChild>;
            if (collection == null || collection.IsReadOnly)
            {
                collection = NewCollection();
                if (current != null)
                    foreach (var item in (IEnumerable)current)
                        collection.Add((TChild)item);
                _navigation.SetValue(parent, collection, null);
            }
            // Tracked queries: EF's fix-up has already put the children there.
            foreach (var child in children ?? Enumerable.Empty<TChild>())
            {
                if (!collection.Any(c => ReferenceEquals(c, child)))
                    collection.Add(child);
            }
        }

        private ICollection<TChild> NewCollection()
        {
            var type = _navigation.PropertyType;
            if (type.IsAssignableFrom(typeof(List<TChild>)))
                return new List<TChild>();
            if (type.IsAssignableFrom(typeof(HashSet<TChild>)))
                return new HashSet<TChild>();
            if (!type.IsAbstract && !type.IsInterface && typeof(ICollection<TChild>).IsAssignableFrom(type))
                return (ICollection<TChild>)Activator.CreateInstance(type);
            throw new NotSupportedException("IncludeOptimized: cannot create a collection of type " + type + ".");
        }

        private static PropertyInfo FindNavigation(Expression<Func<T, IEnumerable<TChild>>> path)
        {
            // Walk down the source argument of method calls (Where, OrderBy, ...) to the member access on the parameter.
            var expression = path.Body;
            while (true)
            {
                while (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.TypeAs)
                    expression = ((UnaryExpression)expression).Operand;
                var call = expression as MethodCallExpression;
                if (call != null)
                {
                    expression = call.Object ?? call.Arguments[0];
                    continue;
                }
                break;
            }
            var member = expression as MemberExpression;
            var property = member == null ? null : member.Member as PropertyInfo;
            if (property == null || member.Expression != path.Parameters[0])
                throw new NotSupportedException("IncludeOptimized: the path must be a collection navigation of the " +
                    "query's entity, optionally filtered (x => x.Items.Where(...)): " + path);
            return property;
        }
    }

    /// <summary>Projection target: a parent and its filtered children (materialized by EF in one query).</summary>
    public sealed class IncludeOptimizedPair<TParent, TChild>
    {
        public TParent Parent { get; set; }
        public IEnumerable<TChild> Children { get; set; }
    }

    /// <summary>EF6 plumbing: the ObjectContext behind a query, marking a related end loaded, entity keys.</summary>
    internal static class IncludeOptimizedContext
    {
        public static ObjectContext Find(IQueryable query)
        {
            var objectQuery = query as ObjectQuery;
            if (objectQuery != null)
                return objectQuery.Context;
            // DbQuery<T> implements the internal IInternalQueryAdapter { IInternalQuery InternalQuery } and
            // IInternalQuery has ObjectQuery ObjectQuery.
            try
            {
                var adapter = query.GetType().GetInterfaces()
                    .FirstOrDefault(i => i.FullName == "System.Data.Entity.Internal.Linq.IInternalQueryAdapter");
                if (adapter != null)
                {
                    var internalQuery = adapter.GetProperty("InternalQuery").GetValue(query, null);
                    if (internalQuery != null)
                    {
                        var property = internalQuery.GetType().GetInterfaces()
                            .Select(i => i.GetProperty("ObjectQuery"))
                            .FirstOrDefault(p => p != null)
                            ?? internalQuery.GetType().GetProperty("ObjectQuery",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var inner = property == null ? null : property.GetValue(internalQuery, null) as ObjectQuery;
                        if (inner != null)
                            return inner.Context;
                    }
                }
            }
            catch (Exception)
            {
                // fall through to the expression tree
            }
            var finder = new ObjectQueryFinder();
            finder.Visit(query.Expression);
            return finder.Found == null ? null : finder.Found.Context;
        }

        /// <summary>Sets IsLoaded on the parent's related end for the navigation (tracked or no-tracking).</summary>
        public static void MarkLoaded(ObjectContext context, object parent, string navigationName)
        {
            RelationshipManager manager = null;
            var withRelationships = parent as IEntityWithRelationships; // proxies
            if (withRelationships != null)
                manager = withRelationships.RelationshipManager;
            else if (context != null)
                context.ObjectStateManager.TryGetRelationshipManager(parent, out manager);
            if (manager == null || context == null)
                return; // plain POCO not tracked: nothing can lazy-load it

            var navigation = FindNavigation(context, parent, navigationName);
            if (navigation == null)
                return;
            IRelatedEnd end;
            try
            {
                end = manager.GetRelatedEnd(navigation.RelationshipType.FullName, navigation.ToEndMember.Name);
            }
            catch (InvalidOperationException)
            {
                return;
            }
            if (end != null)
                end.IsLoaded = true;
        }

        public static EntityKey KeyOf(ObjectContext context, object entity)
        {
            if (entity == null)
                return null;
            ObjectStateEntry entry;
            if (context.ObjectStateManager.TryGetObjectStateEntry(entity, out entry) && entry.EntityKey != null
                && !entry.EntityKey.IsTemporary)
                return entry.EntityKey;
            var type = CSpaceType(context, entity);
            if (type == null)
                return null;
            var container = context.MetadataWorkspace.GetEntityContainer(context.DefaultContainerName, DataSpace.CSpace);
            var set = container.BaseEntitySets.OfType<EntitySet>().FirstOrDefault(s => IsSameOrBase(s.ElementType, type));
            if (set == null)
                return null;
            var clrType = ObjectContext.GetObjectType(entity.GetType());
            var values = type.KeyMembers.Select(k => new KeyValuePair<string, object>(k.Name,
                clrType.GetProperty(k.Name).GetValue(entity, null)));
            return new EntityKey(container.Name + "." + set.Name, values);
        }

        private static NavigationProperty FindNavigation(ObjectContext context, object parent, string name)
        {
            var type = CSpaceType(context, parent);
            if (type == null)
                return null;
            NavigationProperty navigation;
            return type.NavigationProperties.TryGetValue(name, false, out navigation) ? navigation : null;
        }

        private static EntityType CSpaceType(ObjectContext context, object entity)
        {
            var clrType = ObjectContext.GetObjectType(entity.GetType());
            var workspace = context.MetadataWorkspace;
            workspace.LoadFromAssembly(clrType.Assembly);
            var objectItems = (ObjectItemCollection)workspace.GetItemCollection(DataSpace.OSpace);
            EntityType ospace;
            if (!workspace.TryGetItem(clrType.FullName, DataSpace.OSpace, out ospace))
            {
                ospace = workspace.GetItems<EntityType>(DataSpace.OSpace)
                    .FirstOrDefault(t => objectItems.GetClrType(t) == clrType);
                if (ospace == null)
                    return null;
            }
            return workspace.GetEdmSpaceType(ospace) as EntityType;
        }

        private static bool IsSameOrBase(EntityTypeBase candidate, EntityTypeBase type)
        {
            for (var t = type; t != null; t = t.BaseType as EntityTypeBase)
                if (t == candidate)
                    return true;
            return false;
        }

        private sealed class ObjectQueryFinder : ExpressionVisitor
        {
            public ObjectQuery Found { get; private set; }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                if (Found == null)
                    Found = node.Value as ObjectQuery;
                return node;
            }
        }
    }

    /// <summary>
    /// The deferred query returned by IncludeOptimized. Enumerating runs the include(s). Further operators on it
    /// (Where, OrderBy, Skip, Take, AsNoTracking...) are applied to the underlying EF query and keep the includes;
    /// First/FirstOrDefault/Single/SingleOrDefault return entities with their includes; other results (Count,
    /// Any, projections) come straight from EF.
    /// </summary>
    public sealed class IncludeOptimizedQuery<T> : IOrderedQueryable<T>, IQueryProvider where T : class
    {
        private readonly Expression _expression;

        internal IncludeOptimizedQuery(IQueryable<T> source, List<IIncludeOptimizedPath<T>> includes)
        {
            Source = source;
            Includes = includes;
            _expression = Expression.Constant(this);
        }

        internal IQueryable<T> Source { get; private set; }

        internal List<IIncludeOptimizedPath<T>> Includes { get; private set; }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return _expression; }
        }

        public IQueryProvider Provider
        {
            get { return this; }
        }

        /// <summary>Called by EF's QueryableExtensions.AsNoTracking: the same includes over source.AsNoTracking().</summary>
        public IQueryable<T> AsNoTracking()
        {
            return new IncludeOptimizedQuery<T>(Source.AsNoTracking(), Includes);
        }

        /// <summary>Called by EF's QueryableExtensions.AsStreaming (no effect on the result).</summary>
        public IQueryable<T> AsStreaming()
        {
            return this;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Run(Source).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return Source.ToString();
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            var elementType = GetSequenceElementType(expression.Type) ?? typeof(object);
            var method = typeof(IncludeOptimizedQuery<T>).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == "CreateQuery" && m.IsGenericMethodDefinition);
            return (IQueryable)method.MakeGenericMethod(elementType).Invoke(this, new object[] { expression });
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            var rewritten = Rewrite(expression);
            var inner = Source.Provider.CreateQuery<TElement>(rewritten);
            var sameEntity = inner as IQueryable<T>;
            if (typeof(TElement) == typeof(T) && sameEntity != null)
                return (IQueryable<TElement>)(object)new IncludeOptimizedQuery<T>(sameEntity, Includes);
            return inner; // a projection: the includes do not apply
        }

        object IQueryProvider.Execute(Expression expression)
        {
            return Execute<object>(expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            var call = expression as MethodCallExpression;
            if (call != null && call.Method.DeclaringType == typeof(Queryable) && typeof(T).IsAssignableFrom(call.Method.ReturnType)
                && call.Arguments.Count >= 1 && call.Arguments.Count <= 2)
            {
                int take;
                switch (call.Method.Name)
                {
                    case "First":
                    case "FirstOrDefault":
                        take = 1;
                        break;
                    case "Single":
                    case "SingleOrDefault":
                        take = 2;
                        break;
                    default:
                        take = 0;
                        break;
                }
                if (take > 0)
                {
                    IQueryable<T> source = Source.Provider.CreateQuery<T>(Rewrite(call.Arguments[0]));
                    if (call.Arguments.Count == 2)
                        source = source.Where((Expression<Func<T, bool>>)StripQuotes(call.Arguments[1]));
                    var list = Run(source.Take(take));
                    object result;
                    switch (call.Method.Name)
                    {
                        case "First":
                            result = list.First();
                            break;
                        case "FirstOrDefault":
                            result = list.FirstOrDefault();
                            break;
                        case "Single":
                            result = list.Single();
                            break;
                        default:
                            result = list.SingleOrDefault();
                            break;
                    }
                    return (TResult)result;
                }
            }
            return Source.Provider.Execute<TResult>(Rewrite(expression));
        }

        private List<T> Run(IQueryable<T> source)
        {
            var parents = Includes[0].Load(source);
            for (int i = 1; i < Includes.Count; i++)
                Includes[i].LoadInto(source, parents);
            return parents;
        }

        private Expression Rewrite(Expression expression)
        {
            return new RootReplacer(_expression, Source.Expression).Visit(expression);
        }

        private static Expression StripQuotes(Expression expression)
        {
            while (expression.NodeType == ExpressionType.Quote)
                expression = ((UnaryExpression)expression).Operand;
            return expression;
        }

        private static Type GetSequenceElementType(Type type)
        {
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }

        private sealed class RootReplacer : ExpressionVisitor
        {
            private readonly Expression _from;
            private readonly Expression _to;

            public RootReplacer(Expression from, Expression to)
            {
                _from = from;
                _to = to;
            }

            public override Expression Visit(Expression node)
            {
                return node == _from ? _to : base.Visit(node);
            }
        }
    }
}

// Stand-in for DataTables.Mvc (server side of the DataTables 1.10 protocol), not served here: only the members the
// web controllers call, with the same API shape as the package (IDataTablesRequest, DataTablesBinder with
// BindModel(cc, bc, Type) and MapAdditionalProperties, Column.OrderDirection, ColumnCollection, DataTablesResponse).
// Request in: draw, start, length, search[value], search[regex], order[i][column], order[i][dir], columns[i][data],
// columns[i][name], columns[i][searchable], columns[i][orderable], columns[i][search][value|regex].
// Response out (through Controller.Json): {"draw":..,"recordsTotal":..,"recordsFiltered":..,"data":[..]}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DataTables.Mvc
{
    /// <summary>The parameters of a DataTables server-side request.</summary>
    public interface IDataTablesRequest
    {
        int Draw { get; set; }
        int Start { get; set; }
        int Length { get; set; }
        Search Search { get; set; }
        ColumnCollection Columns { get; set; }
    }

    /// <summary>Plain request model; derive from it to add filter fields (e.g. FiltrosSocios).</summary>
    public class DefaultDataTablesRequest : IDataTablesRequest
    {
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public Search Search { get; set; }
        public ColumnCollection Columns { get; set; }
    }

    /// <summary>A search value (global or per column). Value is never null ("" when not sent).</summary>
    public class Search
    {
        public Search(string value, bool isRegexValue)
        {
            Value = value ?? string.Empty;
            IsRegexValue = isRegexValue;
        }

        public string Value { get; private set; }

        public bool IsRegexValue { get; private set; }
    }

    /// <summary>A column of the request, with its ordering if the client sorts by it.</summary>
    public class Column
    {
        public enum OrderDirection
        {
            Ascendant,
            Descendant
        }

        public Column(string data, string name, bool searchable, bool orderable, string searchValue, bool isRegexValue)
        {
            Data = data;
            Name = name;
            Searchable = searchable;
            Orderable = orderable;
            Search = new Search(searchValue, isRegexValue);
        }

        public string Data { get; private set; }
        public string Name { get; private set; }
        public bool Searchable { get; private set; }
        public bool Orderable { get; private set; }
        public Search Search { get; private set; }
        public bool IsOrdered { get; private set; }

        /// <summary>Position of this column in the client's order list (order[i]); -1 when not ordered.</summary>
        public int OrderNumber { get; private set; } = -1;

        public OrderDirection SortDirection { get; private set; }

        /// <summary>Marks the column as ordered; orderDirection is "asc" or "desc". False if it was already ordered.</summary>
        public virtual bool SetColumnOrdering(int orderNumber, string orderDirection)
        {
            if (IsOrdered)
                return false;
            OrderNumber = orderNumber;
            SortDirection = string.Equals(orderDirection, "desc", StringComparison.OrdinalIgnoreCase)
                ? OrderDirection.Descendant
                : OrderDirection.Ascendant;
            IsOrdered = true;
            return true;
        }
    }

    /// <summary>The request's columns, in client order.</summary>
    public class ColumnCollection : IEnumerable<Column>
    {
        private readonly List<Column> _columns;

        public ColumnCollection(IEnumerable<Column> columns)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");
            _columns = columns.ToList();
        }

        /// <summary>The ordered columns, by OrderNumber (first sort key first).</summary>
        public IOrderedEnumerable<Column> GetSortedColumns()
        {
            return _columns.Where(c => c.IsOrdered).OrderBy(c => c.OrderNumber);
        }

        /// <summary>The searchable columns that have a search value.</summary>
        public IEnumerable<Column> GetFilteredColumns()
        {
            return _columns.Where(c => c.Searchable && !string.IsNullOrWhiteSpace(c.Search.Value));
        }

        public IEnumerator<Column> GetEnumerator()
        {
            return _columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The answer to a DataTables request. Property names are the protocol's (JavaScriptSerializer writes them as
    /// declared): draw, recordsTotal, recordsFiltered, data.
    /// </summary>
    public class DataTablesResponse
    {
        public DataTablesResponse(int draw, IEnumerable data, int recordsFiltered, int recordsTotal)
        {
            this.draw = draw;
            this.recordsTotal = recordsTotal;
            this.recordsFiltered = recordsFiltered;
            this.data = data;
        }

        public int draw { get; private set; }
        public int recordsTotal { get; private set; }
        public int recordsFiltered { get; private set; }
        public IEnumerable data { get; private set; }
    }

    /// <summary>
    /// Model binder for IDataTablesRequest: reads the form (POST) or the query string (GET). The request object is
    /// created by <see cref="CreateRequest"/> (by default: the action parameter's type when it is a concrete
    /// IDataTablesRequest, else DefaultDataTablesRequest). To read extra filter fields, derive and override
    /// <see cref="MapAdditionalProperties"/>; optionally override BindModel(cc, bc) to call BindModel(cc, bc, typeof(X)).
    /// </summary>
    public class DataTablesBinder : IModelBinder
    {
        public virtual object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            return Bind(controllerContext, CreateRequest(bindingContext));
        }

        /// <summary>Binds into a new instance of modelType (a class implementing IDataTablesRequest).</summary>
        protected virtual object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Type modelType)
        {
            if (modelType == null)
                throw new ArgumentNullException("modelType");
            if (!typeof(IDataTablesRequest).IsAssignableFrom(modelType))
                throw new ArgumentException("The type " + modelType.FullName + " does not implement IDataTablesRequest.", "modelType");
            return Bind(controllerContext, (IDataTablesRequest)Activator.CreateInstance(modelType));
        }

        /// <summary>The request object to fill.</summary>
        protected virtual IDataTablesRequest CreateRequest(ModelBindingContext bindingContext)
        {
            var modelType = bindingContext == null || bindingContext.ModelMetadata == null ? null : bindingContext.ModelType;
            if (modelType != null && typeof(IDataTablesRequest).IsAssignableFrom(modelType) && modelType.IsClass
                && !modelType.IsAbstract && modelType.GetConstructor(Type.EmptyTypes) != null)
                return (IDataTablesRequest)Activator.CreateInstance(modelType);
            return new DefaultDataTablesRequest();
        }

        /// <summary>Hook for derived binders: read extra fields from the request parameters into the model.</summary>
        protected virtual void MapAdditionalProperties(IDataTablesRequest requestModel, NameValueCollection requestParameters)
        {
        }

        /// <summary>The form for POST (and other verbs with a body), the query string for GET.</summary>
        protected virtual NameValueCollection ResolveNameValueCollection(HttpRequestBase request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            return string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                ? request.QueryString
                : request.Form;
        }

        /// <summary>The value of key converted to T (int, bool, Guid, enums by name or number, nullables...);
        /// default(T) when missing, empty or not convertible.</summary>
        protected T Get<T>(NameValueCollection collection, string key)
        {
            return Get(collection, key, default(T));
        }

        /// <summary>The value of key converted to T, or defaultValue when missing, empty or not convertible.</summary>
        protected T Get<T>(NameValueCollection collection, string key, T defaultValue)
        {
            if (collection == null)
                return defaultValue;
            var value = collection[key];
            if (value == null)
                return defaultValue;
            object converted;
            return TryConvert(value, typeof(T), out converted) ? (T)converted : defaultValue;
        }

        private object Bind(ControllerContext controllerContext, IDataTablesRequest model)
        {
            if (controllerContext == null)
                throw new ArgumentNullException("controllerContext");
            var parameters = ResolveNameValueCollection(controllerContext.HttpContext.Request);

            model.Draw = Get<int>(parameters, "draw");
            model.Start = Get<int>(parameters, "start");
            model.Length = Get<int>(parameters, "length");
            model.Search = new Search(Get<string>(parameters, "search[value]"), Get<bool>(parameters, "search[regex]"));

            var columns = new List<Column>();
            for (int i = 0; parameters[Key(i, "data")] != null || parameters[Key(i, "name")] != null; i++)
            {
                columns.Add(new Column(
                    Get<string>(parameters, Key(i, "data")),
                    Get<string>(parameters, Key(i, "name")),
                    Get<bool>(parameters, Key(i, "searchable")),
                    Get<bool>(parameters, Key(i, "orderable")),
                    Get<string>(parameters, Key(i, "search][value")),
                    Get<bool>(parameters, Key(i, "search][regex"))));
            }

            for (int i = 0; parameters["order[" + i + "][column]"] != null; i++)
            {
                var columnIndex = Get(parameters, "order[" + i + "][column]", -1);
                var direction = Get<string>(parameters, "order[" + i + "][dir]");
                if (columnIndex >= 0 && columnIndex < columns.Count)
                    columns[columnIndex].SetColumnOrdering(i, direction);
            }

            model.Columns = new ColumnCollection(columns);
            MapAdditionalProperties(model, parameters);
            return model;
        }

        private static string Key(int index, string field)
        {
            return "columns[" + index + "][" + field + "]";
        }

        private static bool TryConvert(string value, Type type, out object result)
        {
            result = null;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return true; // null
                type = underlying;
            }
            if (type == typeof(string))
            {
                result = value;
                return true;
            }
            var text = value.Trim();
            if (text.Length == 0)
                return false;
            try
            {
                if (type == typeof(bool))
                {
                    // Checkboxes post "true,false"; also accept on/1.
                    var first = text.Split(',')[0].Trim();
                    if (first == "1" || first.Equals("on", StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                        return true;
                    }
                    if (first == "0" || first.Equals("off", StringComparison.OrdinalIgnoreCase))
                    {
                        result = false;
                        return true;
                    }
                    bool b;
                    if (!bool.TryParse(first, out b))
                        return false;
                    result = b;
                    return true;
                }
                if (type.IsEnum)
                {
                    long number;
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    {
                        result = Enum.ToObject(type, number);
                        return true;
                    }
                    result = Enum.Parse(type, text, true);
                    return true;
                }
                if (type == typeof(Guid))
                {
                    Guid g;
                    if (!Guid.TryParse(text, out g))
                        return false;
                    result = g;
                    return true;
                }
                var converter = TypeDescriptor.GetConverter(type);
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                {
                    result = converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
                    return true;
                }
                result = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }
    }
}

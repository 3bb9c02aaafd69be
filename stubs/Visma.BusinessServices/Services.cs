// Stand-in for Visma Business Services (Visma's client library for Visma Business), not Visma's code: the request
// builder (Visma.BusinessServices.Wrapper), the service client and results (Visma.BusinessServices.Generic) and the
// credentials (Visma.BusinessServices.Client) that ElbeDor's BelnoRa connector calls. RequestBuilder.Dispatch runs the
// request in-process against the JSON data file named by the host's app setting "VismaBusinessDataFile" (Engine.cs).
namespace Visma.BusinessServices.Client
{
    using System;
    using System.ServiceModel.Description;

    public class VismaLicenseCredentials
    {
        private readonly string _password;

        public VismaLicenseCredentials(Guid solutionId, string siteId, string userName, string password)
        {
            SiteId = siteId;
            UserName = userName;
            _password = password;
        }

        public string SiteId { get; }

        public string UserName { get; }

        public void Apply(ClientCredentials clientCredentials)
        {
            clientCredentials.UserName.UserName = UserName;
            clientCredentials.UserName.Password = _password;
        }
    }
}

namespace Visma.BusinessServices.Generic
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.ServiceModel.Description;
    using Visma.BusinessModel;

    public enum ComparisonOperator
    {
        Equal, NotEqual, GreaterThan, GreaterThanOrEqual
    }

    public class GenericServiceClient
    {
        internal bool Closed;

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        public void Close()
        {
            Closed = true;
        }
    }

    public class Message
    {
        public object Severity { get; internal set; }

        public string Text { get; internal set; }
    }

    public class AssignmentRowResult
    {
        public object Status { get; internal set; }

        public IEnumerable<Message> Messages { get; internal set; }
    }

    public class OperationResult
    {
        internal readonly List<Message> MessageList = new List<Message>();
        internal readonly List<AssignmentRowResult> RowErrors = new List<AssignmentRowResult>();

        public int OperationNo { get; internal set; }

        public bool Succeeded => MessageList.Count == 0 && RowErrors.Count == 0;

        public object StatusObject => Succeeded ? "Ok" : "Error";

        public IEnumerable<Message> Messages => MessageList;

        public IEnumerable<AssignmentRowResult> GetRowsWithErrors() => RowErrors;
    }

    public class ProjectionResult : OperationResult
    {
        public ResultSet ResultSet { get; internal set; }
    }

    public class ResultSet
    {
        internal readonly List<ResultRow> Rows = new List<ResultRow>();

        public ReadOnlyCollection<ResultRow> ResultRows => Rows.AsReadOnly();
    }

    public class ResultRow
    {
        // Projected values keyed by "column" or "relation/relation/column"; children keyed by child table number.
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly Dictionary<long, ResultSet> Children = new Dictionary<long, ResultSet>();

        public int GetIntegerValue(long column) => (int)GetInt64Value(column);

        public int GetIntegerValue(Enum column) => GetIntegerValue(Convert.ToInt64(column));

        public long GetInt64Value(long column)
        {
            var value = Get(column.ToString());
            return value is string s ? (long.TryParse(s, out var l) ? l : 0) : Convert.ToInt64(value ?? 0L);
        }

        public string GetStringValue(long column) => Text(Get(column.ToString()));

        public string GetStringValue(Enum column) => GetStringValue(Convert.ToInt64(column));

        public string GetStringValue(long relation, long column) => Text(Get(relation + "/" + column));

        public decimal GetDecimalValue(long column) => Number(Get(column.ToString()));

        public decimal GetDecimalValue(Enum column) => GetDecimalValue(Convert.ToInt64(column));

        public decimal GetDecimalValue(Collection<long> relationPath, long column) => Number(Get(string.Join("/", relationPath) + "/" + column));

        public ResultSet GetChildResultSet(long childTable) => Children.TryGetValue(childTable, out var set) ? set : new ResultSet();

        public ResultSet GetChildResultSet(T childTable) => GetChildResultSet((long)childTable);

        private object Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

        private static string Text(object value) => value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static decimal Number(object value) =>
            value is string s ? (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m) : Convert.ToDecimal(value ?? 0m);
    }
}

namespace Visma.BusinessServices.Wrapper
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Visma.BusinessModel;
    using Visma.BusinessModel.Meta;
    using Visma.BusinessServices.Generic;

    public class RequestBuilder
    {
        internal readonly List<Context> Contexts = new List<Context>();
        internal readonly List<object> Operations = new List<object>(); // RowSet and Projection, in operation number order

        public int LastOperationNo { get; private set; }

        public Context AddContext()
        {
            var context = new Context { Request = this };
            Contexts.Add(context);
            return context;
        }

        public ResponseReader Dispatch(GenericServiceClient client) => Engine.Dispatch(this, client);

        internal int Number(object operation)
        {
            Operations.Add(operation);
            return ++LastOperationNo;
        }
    }

    public class Context
    {
        internal RequestBuilder Request;

        public string SiteId { internal get; set; }

        public string UserName { internal get; set; }

        public int CompanyNo { internal get; set; }

        public TableHandler UseTable(long tableNo) => new TableHandler { Context = this, TableNo = tableNo };
    }

    public class TableHandler
    {
        internal Context Context;
        internal long TableNo;
        internal Row Parent;
        internal RowSelection JoinSelection;

        public Row AddRow() => new Row(this, null, true);

        public RowSelection SelectRow()
        {
            var selection = new RowSelection();
            selection.Row = new Row(this, selection, false);
            if (Parent != null) JoinSelection = selection;
            return selection;
        }

        public RowsSelection SelectRows()
        {
            var selection = new RowsSelection();
            selection.Rows = new RowSet(this, selection);
            return selection;
        }
    }

    public abstract class Operation
    {
        internal int No;

        public Operation EscalateErrorToOperation { get; set; }
    }

    public class RowSet : Operation
    {
        internal readonly TableHandler Handler;
        internal readonly SelectionBuilder Selection;
        internal List<Newtonsoft.Json.Linq.JObject> Resolved = new List<Newtonsoft.Json.Linq.JObject>();

        internal RowSet(TableHandler handler, SelectionBuilder selection)
        {
            Handler = handler;
            Selection = selection;
            No = handler.Context.Request.Number(this);
        }

        public Projection ProjectColumns() => new Projection(this);
    }

    public class Assignment
    {
        internal long Column;
        internal object Value;
        internal string Kind; // "set", "suggest" or "interval" (Value is then long[] { from, to })

        public Operation Operation { get; internal set; }
    }

    public class Row : RowSet
    {
        internal readonly bool IsNew;
        internal readonly List<Assignment> Assignments = new List<Assignment>();
        internal readonly List<TableHandler> Joins = new List<TableHandler>();

        internal Row(TableHandler handler, SelectionBuilder selection, bool isNew) : base(handler, selection)
        {
            IsNew = isNew;
        }

        public Assignment SetIntegerValue(long column, long value) => Assign(column, value, "set");

        public Assignment SetIntegerValue(Enum column, long value) => SetIntegerValue(Convert.ToInt64(column), value);

        public Assignment SetStringValue(long column, string value) => Assign(column, value ?? string.Empty, "set");

        public Assignment SetStringValue(Enum column, string value) => SetStringValue(Convert.ToInt64(column), value);

        public Assignment SetDecimalValue(long column, decimal value) => Assign(column, value, "set");

        public Assignment SetDecimalValue(Enum column, decimal value) => SetDecimalValue(Convert.ToInt64(column), value);

        public Assignment SuggestValue(long column) => Assign(column, null, "suggest");

        public Assignment SuggestValue(Enum column) => SuggestValue(Convert.ToInt64(column));

        public Assignment SuggestValueInInterval(long column, long from, long to) => Assign(column, new[] { from, to }, "interval");

        public TableHandler JoinTable(long childTable)
        {
            var handler = new TableHandler { Context = Handler.Context, TableNo = childTable, Parent = this };
            Joins.Add(handler);
            return handler;
        }

        public TableHandler JoinTable(T childTable) => JoinTable((long)childTable);

        private Assignment Assign(long column, object value, string kind)
        {
            var assignment = new Assignment { Column = column, Value = value, Kind = kind, Operation = this };
            Assignments.Add(assignment);
            return assignment;
        }
    }

    internal class Criterion
    {
        internal long Column;
        internal ComparisonOperator Operator;
        internal object Value;
    }

    public abstract class SelectionBuilder
    {
        // Criterion objects and the connectives "and", "or", "(", ")" in the order given.
        internal readonly List<object> Tokens = new List<object>();

        public SelectionBuilder IntegerColumnValue(long column, ComparisonOperator op, long value) => Add(new Criterion { Column = column, Operator = op, Value = value });

        public SelectionBuilder IntegerColumnValue(Enum column, ComparisonOperator op, long value) => IntegerColumnValue(Convert.ToInt64(column), op, value);

        public SelectionBuilder StringColumnValue(long column, ComparisonOperator op, string value) => Add(new Criterion { Column = column, Operator = op, Value = value ?? string.Empty });

        public SelectionBuilder StringColumnValue(Enum column, ComparisonOperator op, string value) => StringColumnValue(Convert.ToInt64(column), op, value);

        public SelectionBuilder And() => Add("and");

        public SelectionBuilder Or() => Add("or");

        public SelectionBuilder LeftParenthesis() => Add("(");

        public SelectionBuilder RightParenthesis() => Add(")");

        private SelectionBuilder Add(object token)
        {
            Tokens.Add(token);
            return this;
        }
    }

    public class RowSelection : SelectionBuilder
    {
        public Row Row { get; internal set; }

        public new RowSelection IntegerColumnValue(long column, ComparisonOperator op, long value) => (RowSelection)base.IntegerColumnValue(column, op, value);

        public new RowSelection IntegerColumnValue(Enum column, ComparisonOperator op, long value) => (RowSelection)base.IntegerColumnValue(column, op, value);

        public new RowSelection StringColumnValue(long column, ComparisonOperator op, string value) => (RowSelection)base.StringColumnValue(column, op, value);

        public new RowSelection StringColumnValue(Enum column, ComparisonOperator op, string value) => (RowSelection)base.StringColumnValue(column, op, value);

        public new RowSelection And() => (RowSelection)base.And();
    }

    public class RowsSelection : SelectionBuilder
    {
        public RowSet Rows { get; internal set; }

        public new RowsSelection IntegerColumnValue(long column, ComparisonOperator op, long value) => (RowsSelection)base.IntegerColumnValue(column, op, value);

        public new RowsSelection IntegerColumnValue(Enum column, ComparisonOperator op, long value) => (RowsSelection)base.IntegerColumnValue(column, op, value);

        public new RowsSelection StringColumnValue(long column, ComparisonOperator op, string value) => (RowsSelection)base.StringColumnValue(column, op, value);

        public new RowsSelection StringColumnValue(Enum column, ComparisonOperator op, string value) => (RowsSelection)base.StringColumnValue(column, op, value);

        public new RowsSelection And() => (RowsSelection)base.And();
    }

    public abstract class ProjectionTable
    {
        // Each column is its relation path (possibly empty) and the column number.
        internal readonly List<Tuple<long[], long>> Columns = new List<Tuple<long[], long>>();

        public void AddColumn(long column) => Columns.Add(Tuple.Create(new long[0], column));

        public void AddColumn(Enum column) => AddColumn(Convert.ToInt64(column));
    }

    public class Projection : ProjectionTable
    {
        internal readonly RowSet Owner;
        internal readonly int No;
        internal readonly List<ChildProjection> Children = new List<ChildProjection>();

        internal Projection(RowSet owner)
        {
            Owner = owner;
            No = owner.Handler.Context.Request.Number(this);
        }

        public void AddColumn(long relation, long column) => Columns.Add(Tuple.Create(new[] { relation }, column));

        public void AddColumn(Collection<long> relationPath, long column) => Columns.Add(Tuple.Create(relationPath.ToArray(), column));

        public ChildProjection ProjectChildren(long childTable)
        {
            var child = new ChildProjection { ChildTable = childTable };
            Children.Add(child);
            return child;
        }
    }

    public class ChildProjection : ProjectionTable
    {
        internal long ChildTable;
    }

    public class ResponseReader
    {
        public bool AllSucceeded => ServiceAccess.Equals("Granted") && OperationResultDictionary.Values.All(r => r.Succeeded);

        public SortedDictionary<int, OperationResult> OperationResultDictionary { get; } = new SortedDictionary<int, OperationResult>();

        public object ServiceAccess { get; internal set; }

        public IEnumerable<Message> Messages { get; internal set; }

        public Model Model { get; internal set; }

        public IEnumerable<OperationResult> GetOperationsWithErrors() => OperationResultDictionary.Values.Where(r => !r.Succeeded).ToList();
    }
}

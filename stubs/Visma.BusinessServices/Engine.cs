// Stand-in for Visma Business Services (Visma's client library for Visma Business), not Visma's code: it runs each
// dispatched request in-process, as the Visma Business server would, against a JSON data file. The file is named by
// the host program's app setting "VismaBusinessDataFile" (read from the host's .config file at every dispatch, so a
// host or test may change it with ConfigurationManager.OpenExeConfiguration(...).Save(); relative to that file):
// {
//   "site": "sample-site", "users": [ { "name": "sample-user", "password": "sample-password" } ],
//   "model": { "tables": { "<table no>": { "name": "Associate", "key": "4028", "stamp": "<changed date col> <time col>",
//                                          "parent": "<child col> <parent col>", "columns": { "<col no>": "Name Text 80" } } },
//              "relations": { "<relation no>": "<from col> <to col>" } },
//   "companies": [ { "no": 1, "name": "...", "tables": { "<table no>": [ { "<col no>": value } ] } } ]
// }
// A wrong site, user name, password or company denies the whole request. Operations run in operation number order;
// the file is written only when every operation succeeded (a request is all or nothing).
namespace Visma.BusinessServices.Wrapper
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Visma.BusinessModel.Meta;
    using Visma.BusinessServices.Generic;

    internal class Engine
    {
        private static readonly object FileLock = new object();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly Model _model;
        private readonly ResponseReader _response;
        private readonly Dictionary<Context, JObject> _companies = new Dictionary<Context, JObject>();
        private bool _changed;

        private Engine(Model model, ResponseReader response)
        {
            _model = model;
            _response = response;
        }

        internal static ResponseReader Dispatch(RequestBuilder request, GenericServiceClient client)
        {
            if (client.Closed) throw new ObjectDisposedException(nameof(GenericServiceClient));
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var setting = configuration.AppSettings.Settings["VismaBusinessDataFile"]?.Value;
            if (string.IsNullOrEmpty(setting)) throw new ConfigurationErrorsException($"The app setting VismaBusinessDataFile (the Visma Business data file) is missing in {configuration.FilePath}.");
            var path = Path.Combine(Path.GetDirectoryName(configuration.FilePath) ?? string.Empty, setting);
            lock (FileLock)
            {
                if (!File.Exists(path)) throw new EndpointNotFoundException($"Visma Business is not reachable: the data file {path} does not exist.");
                JObject data;
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
                    data = JObject.Load(reader);
                var engine = new Engine(LoadModel(data), new ResponseReader { ServiceAccess = "Granted" });
                foreach (var context in request.Contexts)
                {
                    var denial = engine.CheckAccess(data, context, client);
                    if (denial != null)
                    {
                        engine._response.ServiceAccess = "Denied";
                        engine._response.Messages = new List<Message> { Error(denial) };
                        return engine._response;
                    }
                }

                foreach (var operation in request.Operations)
                {
                    if (operation is RowSet rows) engine.Execute(rows);
                    else engine.Execute((Projection)operation);
                }

                foreach (var rows in request.Operations.OfType<RowSet>().Where(r => r.EscalateErrorToOperation != null && !engine.Result(r.No).Succeeded))
                    engine.Result(rows.EscalateErrorToOperation.No).MessageList.Add(Error($"Operation {rows.No} failed; its error is escalated to this operation."));

                engine._response.Model = engine._model;
                if (engine._changed && engine._response.AllSucceeded) File.WriteAllText(path, data.ToString(Formatting.Indented));
                return engine._response;
            }
        }

        private static Model LoadModel(JObject data)
        {
            try
            {
                var model = new Model();
                foreach (var tableProperty in ((JObject)data["model"]["tables"]).Properties())
                {
                    var spec = tableProperty.Value;
                    var table = new Table { No = long.Parse(tableProperty.Name), Name = (string)spec["name"], Key = Numbers(spec["key"]) ?? new long[0], Stamp = Numbers(spec["stamp"]), Parent = Numbers(spec["parent"]) };
                    model.TableDictionary.Add(table.No, table);
                    foreach (var columnProperty in ((JObject)spec["columns"]).Properties())
                    {
                        var parts = ((string)columnProperty.Value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var domain = new Domain { DataType = (DataType)Enum.Parse(typeof(DataType), parts[1]), Length = parts.Length > 2 ? int.Parse(parts[2]) : 0 };
                        var column = new Column { No = long.Parse(columnProperty.Name), Name = parts[0], Table = table, Domain = domain };
                        table.ColumnDictionary.Add(column.No, column);
                        model.Columns.Add(column.No, column);
                    }
                }

                foreach (var relation in ((JObject)data["model"]["relations"]).Properties())
                    model.Relations.Add(long.Parse(relation.Name), Numbers(relation.Value));
                return model;
            }
            catch (Exception e)
            {
                throw new ModelException("The model of the Visma Business data file is invalid: " + e.Message);
            }
        }

        private static long[] Numbers(JToken token) =>
            token == null ? null : ((string)token).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();

        private string CheckAccess(JObject data, Context context, GenericServiceClient client)
        {
            var credentials = client.ClientCredentials.UserName;
            var user = data["users"].FirstOrDefault(u => string.Equals((string)u["name"], context.UserName, StringComparison.OrdinalIgnoreCase));
            if (!string.Equals((string)data["site"], context.SiteId, StringComparison.OrdinalIgnoreCase) || user == null
                || !string.Equals(credentials.UserName, context.UserName, StringComparison.OrdinalIgnoreCase) || (string)user["password"] != credentials.Password)
                return "Access denied: wrong site, user name or password.";
            var company = data["companies"].FirstOrDefault(c => (int)c["no"] == context.CompanyNo);
            if (company == null) return $"Access denied: there is no company {context.CompanyNo}.";
            _companies[context] = (JObject)company;
            return null;
        }

        private static Message Error(string text) => new Message { Severity = "Error", Text = text };

        private OperationResult Result(int no) => _response.OperationResultDictionary[no];

        private JArray Rows(RowSet owner, Table table)
        {
            var tables = (JObject)(_companies[owner.Handler.Context]["tables"] ?? (_companies[owner.Handler.Context]["tables"] = new JObject()));
            return (JArray)(tables[table.No.ToString()] ?? (tables[table.No.ToString()] = new JArray()));
        }

        private IEnumerable<JObject> Children(RowSet owner, Table child, JObject parentRow) =>
            Rows(owner, child).Cast<JObject>().Where(r => KeyEquals(Value(_model.Columns[child.Parent[0]], r), Value(_model.Columns[child.Parent[1]], parentRow)));

        private void Execute(RowSet rows)
        {
            var result = new OperationResult { OperationNo = rows.No };
            _response.OperationResultDictionary[rows.No] = result;
            rows.Resolved = new List<JObject>();
            var row = rows as Row;
            var parent = rows.Handler.Parent;
            if (!_model.TableDictionary.TryGetValue(rows.Handler.TableNo, out var table))
            {
                result.MessageList.Add(Error($"Table {rows.Handler.TableNo} does not exist."));
                return;
            }

            IEnumerable<JObject> candidates = Rows(rows, table).Cast<JObject>();
            JObject parentRow = null;
            if (parent != null)
            {
                if (table.Parent == null || !Result(parent.No).Succeeded)
                {
                    result.MessageList.Add(Error(table.Parent == null ? $"Table {table.Name} is not a child table." : $"Operation {parent.No} (the parent row) failed."));
                    return;
                }

                parentRow = parent.Resolved.FirstOrDefault();
                candidates = parentRow == null ? new JObject[0] : Children(rows, table, parentRow);
            }

            var errors = new List<string>();
            if (row != null && row.IsNew)
            {
                if (parentRow == null && parent != null)
                {
                    result.MessageList.Add(Error($"Operation {parent.No} found no parent row for the new {table.Name} row."));
                    return;
                }

                var newRow = new JObject();
                if (parentRow != null) newRow[table.Parent[0].ToString()] = new JValue(Value(_model.Columns[table.Parent[1]], parentRow));
                Assign(table, newRow, row.Assignments, candidates.ToList(), errors);
                var key = table.Key.Select(k => table.ColumnDictionary[k]).ToList();
                if (key.Count > 0 && Kind(key.Last()) == 'i' && (long)Value(key.Last(), newRow) == 0) // numbered by the server
                {
                    var same = Rows(rows, table).Cast<JObject>().Where(r => key.Take(key.Count - 1).All(k => KeyEquals(Value(k, r), Value(k, newRow))));
                    newRow[key.Last().No.ToString()] = NextFree(same, key.Last(), 1, long.MaxValue);
                }

                CheckKey(table, newRow, Rows(rows, table).Cast<JObject>(), errors);
                if (errors.Count == 0)
                {
                    Stamp(table, newRow);
                    Rows(rows, table).Add(newRow);
                    rows.Resolved.Add(newRow);
                    _changed = true;
                }
            }
            else
            {
                var bad = rows.Selection.Tokens.OfType<Criterion>().FirstOrDefault(c => !table.ColumnDictionary.ContainsKey(c.Column));
                if (bad != null)
                {
                    result.MessageList.Add(Error($"Column {bad.Column} does not belong to table {table.Name}."));
                    return;
                }

                var matches = candidates.Where(r => Matches(rows.Selection.Tokens, table, r)).ToList();
                rows.Resolved = row != null ? matches.Take(1).ToList() : matches;
                foreach (var selected in row != null && row.Assignments.Count > 0 ? rows.Resolved : new List<JObject>())
                {
                    var changed = (JObject)selected.DeepClone();
                    Assign(table, changed, row.Assignments, candidates.Where(r => r != selected).ToList(), errors);
                    CheckKey(table, changed, Rows(rows, table).Cast<JObject>().Where(r => r != selected), errors);
                    if (errors.Count > 0) break;
                    Stamp(table, changed);
                    foreach (var cell in changed.Properties()) selected[cell.Name] = cell.Value;
                    _changed = true;
                }
            }

            if (errors.Count > 0) result.RowErrors.Add(new AssignmentRowResult { Status = "Error", Messages = errors.Select(Error).ToList() });
        }

        private void Assign(Table table, JObject row, List<Assignment> assignments, List<JObject> siblings, List<string> errors)
        {
            foreach (var assignment in assignments)
            {
                if (!table.ColumnDictionary.TryGetValue(assignment.Column, out var column))
                {
                    errors.Add($"Column {assignment.Column} does not belong to table {table.Name}.");
                    continue;
                }

                var name = $"{table.Name}.{column.Name} ({column.No})";
                if (assignment.Kind != "set")
                {
                    var interval = assignment.Value as long[] ?? new[] { 1L, long.MaxValue };
                    var next = Kind(column) == 'i' ? NextFree(siblings, column, interval[0], interval[1]) : null;
                    if (next == null) errors.Add(Kind(column) != 'i' ? $"{name}: only integer columns get suggested values." : $"{name}: no free number between {interval[0]} and {interval[1]}.");
                    else row[column.No.ToString()] = next;
                    continue;
                }

                var value = assignment.Value;
                string error = null;
                switch (Kind(column))
                {
                    case 'i':
                        long number = 0;
                        if (value is decimal d && d == decimal.Truncate(d)) number = (long)d;
                        else if (value is long l) number = l;
                        else if (!(value is string s && (s.Trim().Length == 0 || long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out number)))) error = $"'{value}' is not an integer.";
                        var max = column.Domain.DataType == DataType.Byte ? byte.MaxValue : column.Domain.DataType == DataType.Short ? short.MaxValue : column.Domain.DataType == DataType.Int ? int.MaxValue : long.MaxValue;
                        var min = column.Domain.DataType == DataType.Byte ? 0 : -max - 1;
                        if (error == null && (number > max || number < min)) error = $"{number} is out of range.";
                        value = number;
                        break;
                    case 'd':
                        decimal amount = 0;
                        if (value is string text && text.Trim().Length > 0 && !decimal.TryParse(text, NumberStyles.Number, Inv, out amount)) error = $"'{text}' is not a number.";
                        value = value is string ? amount : Convert.ToDecimal(value, Inv);
                        break;
                    default:
                        value = Convert.ToString(value, Inv);
                        if (column.Domain.DataType == DataType.Text && column.Domain.Length > 0 && ((string)value).Length > column.Domain.Length)
                            error = $"'{value}' is longer than {column.Domain.Length} characters.";
                        break;
                }

                if (error != null) errors.Add($"{name}: {error}");
                else row[column.No.ToString()] = new JValue(value);
            }
        }

        private static JValue NextFree(IEnumerable<JObject> rows, Column column, long from, long to)
        {
            var used = rows.Select(r => (long)Value(column, r)).Where(v => v >= from && v <= to).ToList();
            var next = used.Count == 0 ? from : used.Max() + 1;
            return next > to || next < from ? null : new JValue(next);
        }

        private static void CheckKey(Table table, JObject row, IEnumerable<JObject> others, List<string> errors)
        {
            if (table.Key.Length == 0 || errors.Count > 0) return;
            var key = table.Key.Select(k => table.ColumnDictionary[k]).ToList();
            var empty = key.FirstOrDefault(k => Kind(k) == 's' && (string)Value(k, row) == string.Empty);
            if (empty != null) errors.Add($"{table.Name}.{empty.Name} ({empty.No}): the key needs a value.");
            else if (others.Any(o => key.All(k => KeyEquals(Value(k, o), Value(k, row)))))
                errors.Add($"{table.Name}: a row with the key {string.Join(", ", key.Select(k => Value(k, row)))} exists already.");
        }

        private static bool KeyEquals(object a, object b) => a is string s ? string.Equals(s, (string)b, StringComparison.OrdinalIgnoreCase) : Equals(a, b);

        private static void Stamp(Table table, JObject row)
        {
            if (table.Stamp == null) return;
            var now = DateTime.Now;
            row[table.Stamp[0].ToString()] = now.Year * 10000L + now.Month * 100 + now.Day;
            row[table.Stamp[1].ToString()] = now.Hour * 100L + now.Minute;
        }

        private static char Kind(Column column) =>
            column.Domain.DataType == DataType.Decimal ? 'd' : column.Domain.DataType == DataType.Text || column.Domain.DataType == DataType.Image ? 's' : 'i';

        // A cell as long, decimal or string (by the column's data type); a missing cell is 0, 0m or "".
        private static object Value(Column column, JObject row)
        {
            var value = (row?[column.No.ToString()] as JValue)?.Value;
            switch (Kind(column))
            {
                case 'i':
                    return value == null ? 0L : value is string s ? (long.TryParse(s, NumberStyles.Integer, Inv, out var l) ? l : 0L) : Convert.ToInt64(value, Inv);
                case 'd':
                    return value == null ? 0m : value is string t ? (decimal.TryParse(t, NumberStyles.Number, Inv, out var d) ? d : 0m) : Convert.ToDecimal(value, Inv);
                default:
                    return value == null ? string.Empty : Convert.ToString(value, Inv);
            }
        }

        // Selection: criteria joined by And (also when adjacent), Or and parentheses; And binds closer than Or.
        private static bool Matches(List<object> tokens, Table table, JObject row)
        {
            var i = 0;
            return Or(tokens, ref i, table, row);
        }

        private static bool Or(List<object> tokens, ref int i, Table table, JObject row)
        {
            var result = And(tokens, ref i, table, row);
            while (i < tokens.Count && "or".Equals(tokens[i]))
            {
                i++;
                result |= And(tokens, ref i, table, row);
            }

            return result;
        }

        private static bool And(List<object> tokens, ref int i, Table table, JObject row)
        {
            var result = true;
            while (i < tokens.Count && !"or".Equals(tokens[i]) && !")".Equals(tokens[i]))
            {
                var token = tokens[i++];
                if ("(".Equals(token))
                {
                    result &= Or(tokens, ref i, table, row);
                    if (i < tokens.Count && ")".Equals(tokens[i])) i++;
                }
                else if (token is Criterion criterion)
                {
                    result &= Compare(criterion, table.ColumnDictionary[criterion.Column], row);
                }
            }

            return result;
        }

        private static bool Compare(Criterion criterion, Column column, JObject row)
        {
            var cell = Value(column, row);
            int order;
            decimal wanted = 0;
            if (cell is string text) order = string.Compare(text, Convert.ToString(criterion.Value, Inv), StringComparison.OrdinalIgnoreCase);
            else if (criterion.Value is string s && s.Trim().Length > 0 && !decimal.TryParse(s, NumberStyles.Number, Inv, out wanted))
                order = string.Compare(Convert.ToString(cell, Inv), s, StringComparison.OrdinalIgnoreCase);
            else order = Convert.ToDecimal(cell, Inv).CompareTo(criterion.Value is string ? wanted : Convert.ToDecimal(criterion.Value, Inv));
            switch (criterion.Operator)
            {
                case ComparisonOperator.Equal: return order == 0;
                case ComparisonOperator.NotEqual: return order != 0;
                case ComparisonOperator.GreaterThan: return order > 0;
                default: return order >= 0;
            }
        }

        private void Execute(Projection projection)
        {
            var result = new ProjectionResult { OperationNo = projection.No, ResultSet = new ResultSet() };
            _response.OperationResultDictionary[projection.No] = result;
            var owner = projection.Owner;
            if (!Result(owner.No).Succeeded)
            {
                result.MessageList.Add(Error($"Operation {owner.No} (the projected rows) failed."));
                return;
            }

            var table = _model.TableDictionary[owner.Handler.TableNo];
            var errors = new List<string>();
            foreach (var row in owner.Resolved)
            {
                var resultRow = Project(owner, table, row, projection.Columns, errors);
                foreach (var child in projection.Children)
                {
                    var set = new ResultSet();
                    resultRow.Children[child.ChildTable] = set;
                    if (!_model.TableDictionary.TryGetValue(child.ChildTable, out var childTable) || childTable.Parent == null || !table.ColumnDictionary.ContainsKey(childTable.Parent[1]))
                    {
                        errors.Add($"Table {child.ChildTable} is not a child table of {table.Name}.");
                        continue;
                    }

                    var children = Children(owner, childTable, row);
                    var join = (owner as Row)?.Joins.LastOrDefault(j => j.TableNo == child.ChildTable && j.JoinSelection != null)?.JoinSelection;
                    if (join != null) children = children.Where(c => Matches(join.Tokens, childTable, c)).Take(1);
                    foreach (var childRow in children.ToList()) set.Rows.Add(Project(owner, childTable, childRow, child.Columns, errors));
                }

                result.ResultSet.Rows.Add(resultRow);
            }

            result.MessageList.AddRange(errors.Distinct().Select(Error));
        }

        private ResultRow Project(RowSet owner, Table table, JObject row, List<Tuple<long[], long>> columns, List<string> errors)
        {
            var resultRow = new ResultRow();
            foreach (var projected in columns)
            {
                var current = row;
                var currentTable = table;
                foreach (var relationNo in projected.Item1)
                {
                    if (!_model.Relations.TryGetValue(relationNo, out var relation) || !currentTable.ColumnDictionary.TryGetValue(relation[0], out var from))
                    {
                        errors.Add($"Relation {relationNo} does not lead from table {currentTable.Name}.");
                        currentTable = null;
                        break;
                    }

                    var to = _model.Columns[relation[1]];
                    var key = Value(from, current);
                    current = current == null || Equals(key, 0L) || Equals(key, string.Empty) ? null : Rows(owner, to.Table).Cast<JObject>().FirstOrDefault(r => KeyEquals(Value(to, r), key));
                    currentTable = to.Table;
                }

                if (currentTable == null) continue;
                if (!currentTable.ColumnDictionary.TryGetValue(projected.Item2, out var column))
                {
                    errors.Add($"Column {projected.Item2} does not belong to table {currentTable.Name}.");
                    continue;
                }

                resultRow.Values[string.Concat(projected.Item1.Select(r => r + "/")) + projected.Item2] = Value(column, current);
            }

            return resultRow;
        }
    }
}

// Part of the Dalveren 3 server stand-in (see Program.cs): the Dalveren 3 web API methods, one POST each.
// Entities are kept per API key as JSON arrays named by the plural of the entity ("Accounts", "Companies", ...),
// each entity with its Dalveren 3 fields plus "ChangedUtc" (change time) and "ChangedByApi" (last change came
// through the API, i.e. from an integration); account groups keep "MemberAccountGUIDs", invoices their "Pdf" (base64).
namespace Dalveren3Server
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;

    internal static class Dalveren3Api
    {
        private static readonly string[] Entities =
        {
            "Account", "Company", "AccountGroup", "Address", "Contact", "BusinessUnit", "User", "Case", "SalesProcess",
            "Product", "TravelExpense", "WorkType", "ProductCategory", "Item", "Invoice", "InvoiceLogEntry", "HourEntry",
            "ReimbursedHourEntry", "OverTime", "Currency", "Country", "Language"
        };

        /// <summary>Argument names that name another field than their own.</summary>
        private static readonly Dictionary<string, string> Fields = new Dictionary<string, string>
        {
            ["isoCode2"] = "IsoCodea2", ["ietfTag"] = "IetfLanguageTag", ["status"] = "InvoiceStatus"
        };

        /// <summary>Arguments that do not select by field.</summary>
        private static readonly string[] NoFieldArguments = { "options", "throwIfNotFound", "sinceUtc", "startDate", "endDate" };

        /// <summary>
        /// Option flags that filter, each with its group: of the flags given in one group, at least one must hold.
        /// Flags not named here (e.g. WithMembers, MappedToArticle, IsInactive) change no selection.
        /// </summary>
        private static readonly Dictionary<string, (string Group, Func<JObject, bool> Holds)> Options = new Dictionary<string, (string, Func<JObject, bool>)>
        {
            ["OnlyActive"] = ("OnlyActive", e => Bool(e, "IsActive")),
            ["NotDeleted"] = ("NotDeleted", e => !Bool(e, "IsDeleted")),
            ["ActiveAccounts"] = ("Active", e => Bool(e, "IsActive")),
            ["InactiveAccounts"] = ("Active", e => !Bool(e, "IsActive")),
            ["IsNotInternal"] = ("IsNotInternal", e => !Bool(e, "IsInternal")),
            ["NoInternalCases"] = ("NoInternalCases", e => !Bool(e, "IsInternal")),
            ["OnlyInternalCases"] = ("OnlyInternalCases", e => Bool(e, "IsInternal")),
            ["WithBillingAddress"] = ("Address", e => Bool(e, "IsBillingAddress")),
            ["WithVisitingAddress"] = ("Address", e => !Bool(e, "IsBillingAddress")),
            ["HasCaseNumber"] = ("HasCaseNumber", e => e["CaseNumber"]?.Type == JTokenType.Integer),
            ["NotExplicitlyClosed"] = ("NotExplicitlyClosed", e => !Bool(e, "IsClosed")),
            ["IsOpen"] = ("Open", e => !Bool(e, "IsClosed")),
            ["IsClosed"] = ("Open", e => Bool(e, "IsClosed")),
            ["SalesOnly"] = ("SalesOnly", e => !string.IsNullOrEmpty((string)e["SalesProcessGUID"])),
            ["SkipOwnDataSync"] = ("SkipOwnDataSync", e => !Bool(e, "ChangedByApi")),
        };

        /// <summary>The methods that are not a plain add, update or selection.</summary>
        private static readonly Dictionary<string, Func<JObject, JObject, JToken>> Special = new Dictionary<string, Func<JObject, JObject, JToken>>
        {
            ["AddNewAccount"] = (t, a) =>
            {
                var account = (JObject)a["account"].DeepClone();
                account["CompanyGUID"] = Add(t, "Company", (JObject)a["company"])["GUID"];
                return Add(t, "Account", account);
            },
            ["UpdateAccount"] = (t, a) =>
            {
                var account = Update(t, "Account", (JObject)a["account"]);
                var company = (JObject)a["company"].DeepClone();
                company["GUID"] = account["CompanyGUID"];
                Update(t, "Company", company);
                return account;
            },
            ["GetAccountGroups"] = (t, a) => new JArray(All(t, "AccountGroup").Where(g => a["accountGuid"] == null || Members(g).Any(m => Same(m, a["accountGuid"])))),
            ["AddNewAccountGroupMembers"] = (t, a) => Membership(t, a, (members, account) => { if (!members.Any(m => Same(m, account))) members.Add(account); }),
            ["RemoveAccountGroupMembers"] = (t, a) => Membership(t, a, (members, account) => { foreach (var m in members.Where(m => Same(m, account)).ToList()) m.Remove(); }),
            ["GetFirstAccountsBillingAddress"] = (t, a) => Where(t, "Address", "AccountGUID", a["accountGuid"]).FirstOrDefault(e => Bool(e, "IsBillingAddress")),
            ["GetWorkTypeByHourGuid"] = (t, a) =>
            {
                var hour = Where(t, "HourEntry", "GUID", a["hourGuid"]).Concat(Where(t, "ReimbursedHourEntry", "GUID", a["hourGuid"])).FirstOrDefault();
                return hour == null ? null : Where(t, "WorkType", "GUID", hour["WorkTypeGUID"]).FirstOrDefault();
            },
            ["EnableUser"] = (t, a) => SetActive(t, a["userGuid"], true),
            ["DisableUser"] = (t, a) => SetActive(t, a["userGuid"], false),
            ["GetInvoicePdf"] = (t, a) => Existing(t, "Invoice", a["invoiceGuid"])["Pdf"],
            ["SetInvoiceNumber"] = (t, a) => Set(Existing(t, "Invoice", a["invoiceGuid"]), new JObject { ["Number"] = a["invoiceNumber"], ["ReferenceNumber"] = a["referenceNumber"], ["InvoiceStatus"] = a["status"] }),
            ["SetInvoiceStatus"] = (t, a) => Set(Existing(t, "Invoice", a["invoiceGuid"]), new JObject { ["InvoiceStatus"] = a["status"] }),
        };

        /// <summary>Runs API method <paramref name="method"/> with its named arguments on the data of one API key.</summary>
        public static JToken Handle(JObject tenant, string method, JObject args)
        {
            if (Special.TryGetValue(method, out var special))
                return special(tenant, args);
            Match match;
            if ((match = Regex.Match(method, @"^AddNew(\w+)$")).Success)
                return Add(tenant, Entity(match.Groups[1].Value, false), EntityArgument(args));
            if ((match = Regex.Match(method, @"^Update(\w+)$")).Success)
                return Update(tenant, Entity(match.Groups[1].Value, false), EntityArgument(args));
            if (!(match = Regex.Match(method, @"^Get(\w+?)(ChangedSince|By\w+)?$")).Success)
                throw new NotSupportedException($"Unknown method {method}");
            var many = !Entities.Contains(match.Groups[1].Value);
            var entity = Entity(match.Groups[1].Value, many);
            // A "By" method selects by its first argument even when that is null; other null arguments select nothing.
            var selectors = args.Properties().Where((p, i) => !NoFieldArguments.Contains(p.Name) && (p.Value.Type != JTokenType.Null || (i == 0 && match.Groups[2].Value.StartsWith("By"))));
            if (args["guid"] != null && !string.IsNullOrEmpty((string)args["guid"]) && !Guid.TryParse((string)args["guid"], out _))
                throw new ArgumentException($"Expected GUID for {(entity == "TravelExpense" ? "Product" : entity)}"); // travel expenses are products in Dalveren 3
            var flags = ((string)args["options"] ?? string.Empty).Split(',').Select(f => f.Trim()).Where(Options.ContainsKey).ToList();
            var found = selectors.Aggregate(All(tenant, entity), (items, p) => items.Intersect(Where(tenant, entity, Field(p.Name), p.Value)))
                .Where(e => flags.GroupBy(f => Options[f].Group).All(g => g.Any(f => Options[f].Holds(e))))
                .Where(e => args["sinceUtc"] == null || Utc(e["ChangedUtc"]) >= Utc(args["sinceUtc"]))
                .Where(e => args["startDate"] == null || Utc(e["EventDate"]) >= Utc(args["startDate"]))
                .Where(e => args["endDate"] == null || args["endDate"].Type == JTokenType.Null || Utc(e["EventDate"]) <= Utc(args["endDate"]));
            if (many)
                return new JArray(found);
            var first = found.FirstOrDefault();
            if (first == null && (bool?)args["throwIfNotFound"] == true)
                throw new ArgumentException($"{entity} not found");
            return first;
        }

        /// <summary>The entity named (in the plural if <paramref name="plural"/>) in a method name.</summary>
        private static string Entity(string name, bool plural)
        {
            return Entities.FirstOrDefault(e => (plural ? Plural(e) : e) == name) ?? throw new NotSupportedException($"Unknown entity {name}");
        }

        private static string Plural(string entity)
        {
            return entity.EndsWith("y") ? entity.Substring(0, entity.Length - 1) + "ies" : entity.EndsWith("s") ? entity + "es" : entity + "s";
        }

        /// <summary>The field an argument selects by: "accountGuid" selects by "AccountGUID", "code" by "Code".</summary>
        private static string Field(string argument)
        {
            if (Fields.TryGetValue(argument, out var field))
                return field;
            field = char.ToUpperInvariant(argument[0]) + argument.Substring(1);
            return field.EndsWith("Guid") ? field.Substring(0, field.Length - 4) + "GUID" : field;
        }

        /// <summary>The entity of an add or update: its one object argument, or else the arguments as its fields.</summary>
        private static JObject EntityArgument(JObject args)
        {
            return args.Count == 1 && args.First is JProperty p && p.Value is JObject entity
                ? entity
                : new JObject(args.Properties().Select(a => new JProperty(Field(a.Name), a.Value)));
        }

        private static IEnumerable<JObject> All(JObject tenant, string entity)
        {
            return (tenant[Plural(entity)] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
        }

        private static IEnumerable<JObject> Where(JObject tenant, string entity, string field, JToken value)
        {
            if (entity == "Address" && field == "AccountGUID")
            {
                // Addresses belong to the company of the account.
                field = "CompanyGUID";
                value = Where(tenant, "Account", "GUID", value).FirstOrDefault()?["CompanyGUID"];
            }
            return All(tenant, entity).Where(e => Same(e[field], value));
        }

        private static JObject Existing(JObject tenant, string entity, JToken guid)
        {
            return Where(tenant, entity, "GUID", guid).FirstOrDefault() ?? throw new ArgumentException($"{entity} not found");
        }

        private static JObject Add(JObject tenant, string entity, JObject given)
        {
            var collection = tenant[Plural(entity)] as JArray ?? (JArray)(tenant[Plural(entity)] = new JArray());
            var added = (JObject)given.DeepClone();
            added["GUID"] = Guid.NewGuid().ToString();
            collection.Add(Touch(added));
            return added;
        }

        private static JObject Update(JObject tenant, string entity, JObject given)
        {
            return Set(Existing(tenant, entity, given["GUID"]), given);
        }

        private static JObject Set(JObject stored, JObject values)
        {
            stored.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
            return Touch(stored);
        }

        private static JObject Touch(JObject entity)
        {
            entity["ChangedUtc"] = DateTime.UtcNow;
            entity["ChangedByApi"] = true;
            return entity;
        }

        private static JToken SetActive(JObject tenant, JToken userGuid, bool active)
        {
            var user = Where(tenant, "User", "GUID", userGuid).FirstOrDefault();
            if (user == null)
                return false;
            Set(user, new JObject { ["IsActive"] = active });
            return true;
        }

        private static JArray Members(JObject group)
        {
            return group["MemberAccountGUIDs"] as JArray ?? (JArray)(group["MemberAccountGUIDs"] = new JArray());
        }

        private static JToken Membership(JObject tenant, JObject args, Action<JArray, JToken> change)
        {
            foreach (var groupGuid in args["accountGroupGuids"] as JArray ?? new JArray())
            {
                var group = Existing(tenant, "AccountGroup", groupGuid);
                change(Members(group), args["accountGuid"]);
                Touch(group);
            }
            return null;
        }

        private static bool Same(JToken a, JToken b)
        {
            return a != null && b != null && a.Type != JTokenType.Null && b.Type != JTokenType.Null
                && string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Bool(JObject entity, string field)
        {
            return entity[field]?.Type == JTokenType.Boolean && (bool)entity[field];
        }

        private static DateTime Utc(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
                return DateTime.MinValue;
            var time = value.Type == JTokenType.Date
                ? (DateTime)value
                : DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}

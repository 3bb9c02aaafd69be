/*
 * Runs the business unit, user, product category and product steps end to end and checks both
 * sides of the data afterwards. The data is the Dalveren 3 entity lists and the BelnoRa tables
 * (VismaData) that a BelnoRaIntegrationRun holds as JSON. Each test edits one or both sides
 * through EditDalveren3 or EditVisma, calls TransferAll once or more and expects null back, then
 * reads the results through the static helpers. Rows and Row search a table of the first company
 * by one column, and Entity searches a Dalveren 3 entity list by one field. Where a BelnoRa row is
 * changed between transfers, Touch stamps it before the next TransferAll.
 */
using System;
using System.Linq;
using ElbeDor.Integration.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeDor.Integration.Tests.Jobs
{
    /// <summary>
    /// The BelnoRa jobs for business units, users, product categories and products (with travel expenses and work types),
    /// run through Dalveren3ToBelnoRaImpl.TransferAll against the Dalveren 3 and Visma Business stand-ins.
    /// </summary>
    public class BusinessUnitUserProductTests
    {
        /// <summary>
        /// Change time put on every Dalveren 3 entity the tests add or edit.
        /// </summary>
        private const string Changed = "2025-01-02T10:00:00Z";

        /// <summary>
        /// Takes the table of the first company by its number as a string; a table absent from the
        /// data gives a new empty array that is not stored, so adding to it changes nothing.
        /// </summary>
        private static JArray Rows(BelnoRaIntegrationRun run, string table) =>
            (JArray)run.VismaData["companies"][0]["tables"][table] ?? new JArray();

        /// <summary>
        /// Compares each row's column, read as a string, with value.ToString(), so a number and its
        /// digits match alike: Row(run, "131", "20100", 5) matches the row whose 20100 is 5.
        /// Returns null when no row matches and throws when two do, so every assertion built on it
        /// also checks that the key is unique.
        /// </summary>
        private static JObject Row(BelnoRaIntegrationRun run, string table, string column, object value) =>
            Rows(run, table).OfType<JObject>().SingleOrDefault(r => (string)r[column] == value.ToString());

        /// <summary>
        /// Same lookup over a Dalveren 3 entity list such as BusinessUnits or Users; a missing list
        /// gives null rather than an exception.
        /// </summary>
        private static JObject Entity(BelnoRaIntegrationRun run, string entities, string field, string value) =>
            ((JArray)run.Dalveren3Data[entities] ?? new JArray()).OfType<JObject>().SingleOrDefault(e => (string)e[field] == value);

        /// <summary>
        /// Returns the named list, first putting a new empty array under that name when it is
        /// missing or not an array, so edits can Add either way; the assignment's value is that new
        /// array.
        /// </summary>
        private static JArray Array(JObject tenant, string entities) =>
            tenant[entities] as JArray ?? (JArray)(tenant[entities] = new JArray());

        /// <summary>Marks a Visma Business row as changed now (date and HHmm time columns, local time as Visma Business keeps it).</summary>
        private static void Touch(JObject row, string dateColumn, string timeColumn)
        {
            // Both columns are stored as integers built from local time, e.g. a time of 9:05
            // becomes 905 in the HHmm column.
            row[dateColumn] = int.Parse(DateTime.Now.ToString("yyyyMMdd"));
            row[timeColumn] = int.Parse(DateTime.Now.ToString("HHmm"));
        }

        [Fact]
        public void BusinessUnitsAndDepartmentsGoBothWaysParentFirstWithGuidsWrittenBackLeavingOutDoNotTransfer()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                run.EditDalveren3(d =>
                {
                    // units[0] is the unit behind the table 131 row with 20100 = 1, as the first
                    // assertion below shows; only its name changes.
                    var units = Array(d, "BusinessUnits");
                    units[0]["Name"] = "Bergen Vest";
                    units[0]["ChangedUtc"] = Changed;
                    // The child comes before its parent.
                    units.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000a2", ["Code"] = "6", ["Name"] = "Oslo Sentrum", ["IsActive"] = true, ["CurrencyCode"] = "NOK", ["ParentBusinessUnitGUID"] = "d3000000-0000-4000-8000-0000000000a1", ["ChangedUtc"] = Changed });
                    // The parent, code 5, follows its child, whose ParentBusinessUnitGUID points
                    // here; row 6 ending with 20102 = 5 shows the parent was resolved regardless
                    // of list order.
                    units.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000a1", ["Code"] = "5", ["Name"] = "Oslo", ["IsActive"] = true, ["CurrencyCode"] = "NOK", ["ChangedUtc"] = Changed });
                });
                run.EditVisma(v =>
                {
                    var departments = (JArray)v["companies"][0]["tables"]["131"];
                    // Row 3 names row 2 in 20102 and is added ahead of it, the same child-first
                    // order as on the Dalveren 3 side.
                    departments.Add(JObject.Parse("{'20100':3,'20101':'Trondheim Nord','20102':2,'20103':1,'20107':20240102,'20108':800}"));
                    departments.Add(JObject.Parse("{'20100':2,'20101':'Trondheim','20103':1,'20107':20240102,'20108':800}"));
                    departments.Add(JObject.Parse("{'20100':4,'20101':'Archive','20103':1,'20140':1,'20107':20240102,'20108':800}")); // Group1 = 1: do not transfer
                });

                // Success is a null return; errors are read separately through Errors, which must
                // also be empty.
                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                // Dalveren 3 -> BelnoRa: new units as departments (the parent first, so the child gets its MainUnit), the changed name.
                Assert.Equal("Bergen Vest", (string)Row(run, "131", "20100", 1)["20101"]);
                // Row 5 gets its unit's GUID in 20131; row 6 gets its parent's code 5 in 20102.
                Assert.Equal("d3000000-0000-4000-8000-0000000000a1", (string)Row(run, "131", "20100", 5)["20131"]);
                Assert.Equal(5, (int)Row(run, "131", "20100", 6)["20102"]);
                // BelnoRa -> Dalveren 3: new departments as units (the parent first), their new Guids written back.
                var trondheim = Entity(run, "BusinessUnits", "Code", "2");
                var nord = Entity(run, "BusinessUnits", "Code", "3");
                // Row 3's parent 2 becomes the new unit 3's ParentBusinessUnitGUID, equal to the
                // GUID the new unit 2 received, and each new GUID is written into 20131 of its own
                // row.
                Assert.Equal((string)trondheim["GUID"], (string)nord["ParentBusinessUnitGUID"]);
                Assert.Equal((string)trondheim["GUID"], (string)Row(run, "131", "20100", 2)["20131"]);
                Assert.Equal((string)nord["GUID"], (string)Row(run, "131", "20100", 3)["20131"]);
                // The row with 20140 = 1 produces no unit at all.
                Assert.Null(Entity(run, "BusinessUnits", "Name", "Archive"));
            }
        }

        [Fact]
        public void UsersAndEmployeesGoBothWaysNewChangedAndDisabled()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                run.EditDalveren3(d =>
                {
                    var users = Array(d, "Users");
                    // users[0] is the user with Code 1, matched below by 4047 = 1; the deep copy
                    // keeps that user's last name and other fields but gets its own GUID, code,
                    // first name, e-mail and this user as superior.
                    var kari = (JObject)users[0];
                    kari["Title"] = "Senior Consultant";
                    kari["ChangedUtc"] = Changed;
                    var per = (JObject)kari.DeepClone();
                    per["GUID"] = "d3000000-0000-4000-8000-0000000000b1";
                    per["Code"] = "2";
                    per["FirstName"] = "Per";
                    per["Email"] = "per.hansen@example.com";
                    per["SuperiorUserGUID"] = kari["GUID"];
                    users.Add(per);
                });
                run.EditVisma(v =>
                {
                    var associates = (JArray)v["companies"][0]["tables"]["101"];
                    // This row has an e-mail in 4039; the next lacks it, and its number 6 never
                    // becomes a user.
                    associates.Add(JObject.Parse("{'4028':20,'4047':5,'4029':'Nils Olsen','4039':'nils@example.com','4053':1,'4036':47,'4037':47,'4127':20240102,'4128':800}"));
                    associates.Add(JObject.Parse("{'4028':21,'4047':6,'4029':'Ola Uten','4053':1,'4036':47,'4037':47,'4127':20240102,'4128':800}")); // no e-mail address: not transferred
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                // The employee of the user with Code 1; 4029 holds the full name built from the
                // user's names, and 4048 the new Title.
                var kariEmployee = Row(run, "101", "4047", 1);
                Assert.Equal("Kari Nordmann", (string)kariEmployee["4029"]);
                Assert.Equal("Senior Consultant", (string)kariEmployee["4048"]);
                // The new employee gets the number BelnoRa gives it, written back as the user's code.
                var perEmployee = Row(run, "101", "4083", "d3000000-0000-4000-8000-0000000000b1");
                // The added user is found by its GUID in 4083, since its employee number is known
                // only after the transfer; whatever number 4047 got is the user's Code afterwards.
                Assert.Equal("Per Nordmann", (string)perEmployee["4029"]);
                Assert.Equal((string)perEmployee["4047"], (string)Entity(run, "Users", "GUID", "d3000000-0000-4000-8000-0000000000b1")["Code"]);
                // The superior reference is written as the superior's 4028 value in 6476, not as
                // its 4047 number.
                Assert.Equal((int)kariEmployee["4028"], (int)perEmployee["6476"]);
                // The full name from 4029 of employee 5 is split so LastName gets its second word,
                // and the new user's GUID lands in 4083 of that row.
                var nils = Entity(run, "Users", "Code", "5");
                Assert.Equal("Olsen", (string)nils["LastName"]);
                Assert.Equal((string)nils["GUID"], (string)Row(run, "101", "4047", 5)["4083"]);
                Assert.Null(Entity(run, "Users", "Code", "6"));

                // The employee disabled in BelnoRa disables the user in Dalveren 3.
                run.EditVisma(v =>
                {
                    // 4060 = 1 disables the employee; Touch stamps 4127 and 4128 so the row reads
                    // as changed after the first transfer.
                    var employee = ((JArray)v["companies"][0]["tables"]["101"]).OfType<JObject>().Single(r => (int?)r["4047"] == 1);
                    employee["4060"] = 1;
                    Touch(employee, "4127", "4128");
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                // The user with Code 1 ends inactive.
                Assert.False((bool)Entity(run, "Users", "Code", "1")["IsActive"]);
            }
        }

        [Fact]
        public void AnEmployeeWhoIsHisOwnSuperiorGoesToDalveren3AndBackAsTheUsersOwnSuperior()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // A first transfer on unchanged data, so the edit below is newer than the last
                // transfer.
                Assert.Null(run.TransferAll());
                run.EditVisma(v =>
                {
                    var employee = ((JArray)v["companies"][0]["tables"]["101"]).OfType<JObject>().Single(r => (int?)r["4047"] == 1);
                    // 6476 gets the row's own 4028, a reference to itself, which the first of the
                    // next transfers must carry over as a user whose SuperiorUserGUID is its own
                    // GUID.
                    employee["6476"] = employee["4028"];
                    employee["4048"] = "Manager";
                    Touch(employee, "4127", "4128");
                });

                // The employee sort, then on the next transfer the user sort, meet the reference to itself.
                Assert.Null(run.TransferAll());
                // This transfer starts from Dalveren 3, where the user now points to itself, and
                // must still leave 6476 equal to 4028.
                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                var kari = Entity(run, "Users", "Code", "1");
                Assert.Equal("Manager", (string)kari["Title"]);
                Assert.Equal((string)kari["GUID"], (string)kari["SuperiorUserGUID"]);
                var kariEmployee = Row(run, "101", "4047", 1);
                Assert.Equal((int)kariEmployee["4028"], (int)kariEmployee["6476"]);
            }
        }

        [Fact]
        public void ProductCategoriesGoBothWaysOnlyWhenTheConfigurationTurnsThemOn()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // ProductMaster Dalveren 3 makes the Dalveren 3 name win where a code exists on
                // both sides, as code 1 shows below.
                run.Configure("ProductMaster", "Dalveren 3");
                run.Configure("TransferProductCategories", "false");
                run.EditDalveren3(d =>
                {
                    var categories = Array(d, "ProductCategories");
                    categories.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000c1", ["Code"] = "10", ["Name"] = "Hardware", ["IsActive"] = true, ["ChangedUtc"] = Changed });
                    categories.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000c2", ["Code"] = "20", ["Name"] = "Software", ["IsActive"] = true, ["ChangedUtc"] = Changed });
                    categories.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000c3", ["Code"] = "1", ["Name"] = "Consulting services", ["IsActive"] = true, ["ChangedUtc"] = Changed });
                });
                // Table 109 is replaced by rows for codes 1 and 30, so code 1 exists on both sides
                // under different names.
                run.EditVisma(v => v["companies"][0]["tables"]["109"] = JArray.Parse("[{'8456':1,'8457':'Consulting','8459':20240102,'8460':800},{'8456':30,'8457':'Services','8459':20240102,'8460':800}]"));

                Assert.Null(run.TransferAll());

                // With TransferProductCategories false the step does not run: no last transfer is
                // recorded, BelnoRa keeps its two rows, and code 30 does not reach Dalveren 3.
                Assert.DoesNotContain("productCategory", run.LastTransfers());
                Assert.Equal(2, Rows(run, "109").Count);
                Assert.Null(Entity(run, "ProductCategories", "Code", "30"));

                run.Configure("TransferProductCategories", "true");

                // Same data, now transferred: codes 10 and 20 are added, code 1 takes the Dalveren
                // 3 name, and code 30, found only in BelnoRa, still goes to Dalveren 3 despite the
                // master setting.
                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                Assert.Contains("productCategory", run.LastTransfers());
                Assert.Equal("Hardware", (string)Row(run, "109", "8456", 10)["8457"]);
                Assert.Equal("Software", (string)Row(run, "109", "8456", 20)["8457"]);
                Assert.Equal("Consulting services", (string)Row(run, "109", "8456", 1)["8457"]);
                Assert.Equal("Services", (string)Entity(run, "ProductCategories", "Code", "30")["Name"]);
            }
        }

        [Fact]
        public void ProductsTravelExpensesAndWorkTypesGoBothWaysWithDefaultProductsAndGuidsWrittenBack()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                run.Configure("ProductMaster", "Dalveren 3");
                run.EditDalveren3(d =>
                {
                    Array(d, "ProductCategories").Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000c2", ["Code"] = "20", ["Name"] = "Software", ["IsActive"] = true, ["ChangedUtc"] = Changed });
                    var products = Array(d, "Products");
                    // products[0] has code 100; its name stays "Consulting" in table 108, while
                    // the new price shows in the table 410 row with 2635 = "100".
                    var consulting = (JObject)products[0];
                    consulting["UnitPrice"] = 1300.0;
                    consulting["MeasurementUnit"] = "Hours";
                    consulting["ChangedUtc"] = Changed;
                    // ProductCategoryGUID points at the category with code 20, which becomes 2590
                    // = 20 on the product's row.
                    products.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000d1", ["Code"] = "110", ["Name"] = "Support", ["MeasurementUnit"] = "Hours", ["UnitPrice"] = 900.0, ["UnitCost"] = 400.0, ["IsActive"] = true, ["ProductCategoryGUID"] = "d3000000-0000-4000-8000-0000000000c2", ["ChangedUtc"] = Changed });
                    products.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000d2", ["Code"] = "120", ["Name"] = "Laptop", ["MeasurementUnit"] = "Hours", ["UnitPrice"] = 15000.0, ["UnitCost"] = 11000.0, ["IsActive"] = true, ["ChangedUtc"] = Changed });
                    var travel = Array(d, "TravelExpenses");
                    // Travel expenses land in table 108 like products, keyed by their code in
                    // 2578.
                    travel.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000e1", ["Code"] = "210", ["Name"] = "Mileage", ["MeasurementUnit"] = "Hours", ["UnitPrice"] = 4.5, ["UnitCost"] = 4.5, ["IsActive"] = true, ["ChangedUtc"] = Changed });
                    travel.Add(new JObject { ["GUID"] = "d3000000-0000-4000-8000-0000000000e3", ["Code"] = "200", ["Name"] = "Travel costs", ["MeasurementUnit"] = "Hours", ["UnitPrice"] = 1.0, ["UnitCost"] = 1.0, ["IsActive"] = true, ["ChangedUtc"] = Changed });
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                // Dalveren 3 -> BelnoRa: the changed product, new products (with category and prices), travel expenses as products.
                var consultingProduct = Row(run, "108", "2578", "100");
                Assert.Equal("Consulting", (string)consultingProduct["2579"]);
                Assert.Equal(1300m, (decimal)Row(run, "410", "2635", "100")["2650"]);
                Assert.Equal("d3000000-0000-4000-8000-0000000000d1", (string)Row(run, "108", "2578", "110")["2611"]);
                Assert.Equal(20, (int)Row(run, "108", "2578", "110")["2590"]);
                Assert.Equal(15000m, (decimal)Row(run, "410", "2635", "120")["2650"]);
                Assert.Equal("Mileage", (string)Row(run, "108", "2578", "210")["2579"]);
                Assert.Equal("Travel costs", (string)Row(run, "108", "2578", "200")["2579"]);
                Assert.Equal("d3000000-0000-4000-8000-0000000000e3", (string)Row(run, "108", "2578", "200")["2611"]);
                // BelnoRa -> Dalveren 3: the default work-type product as a work type, another product as a product, Guids written back.
                var workType = ((JArray)run.Dalveren3Data["WorkTypes"]).OfType<JObject>().Single(w => (string)w["Name"] == "Hour");
                Assert.Equal((string)workType["GUID"], (string)Row(run, "108", "2578", "300")["2611"]);
                Assert.Equal((string)Entity(run, "Products", "Code", "900")["GUID"], (string)Row(run, "108", "2578", "900")["2611"]);
            }
        }

        [Theory]
        [InlineData("Dalveren 3", "BelnoRa", "Consulting hour")] // the per-entity master wins over Master
        [InlineData("Dalveren 3", null, "Consulting")]          // without ProductMaster, Master decides
        [InlineData(null, null, null)]                         // neither: the products job stops with its error
        public void TheProductMasterOrElseTheMasterPicksTheDirection(string master, string productMaster, string expectedName)
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Product 100 is "Consulting" in Dalveren 3 and "Consulting hour" in BelnoRa.
                run.EditDalveren3(d =>
                {
                    // Master and ProductMaster sit in the belnora configuration object of the
                    // Dalveren 3 data; a null argument stores a JSON null instead of removing the
                    // key.
                    var configuration = (JObject)d["configurations"]["belnora"];
                    configuration["Master"] = master;
                    configuration["ProductMaster"] = productMaster;
                });

                Assert.Null(run.TransferAll());

                // With neither set, the products step stops with its error, both sides keep their
                // own names and the step's last transfer time is not recorded.
                if (expectedName == null)
                {
                    Assert.Contains(run.Errors(), e => e.Contains("in transferring of products: Please, add value for Master with value 'Dalveren 3' or 'BelnoRa'"));
                    Assert.DoesNotContain("product", run.LastTransfers());
                    Assert.Equal("Consulting", (string)Entity(run, "Products", "Code", "100")["Name"]);
                    Assert.Equal("Consulting hour", (string)Row(run, "108", "2578", "100")["2579"]);
                    return;
                }
                Assert.Empty(run.Errors());
                // With a master chosen, both sides end with that master's name.
                Assert.Equal(expectedName, (string)Entity(run, "Products", "Code", "100")["Name"]);
                Assert.Equal(expectedName, (string)Row(run, "108", "2578", "100")["2579"]);
            }
        }
    }
}

/*
 * Reads and writes articles, article unit types, art types, contacts and countries in Visma Global
 * through short-lived GlobalComponent instances. Each instance is opened in a using block with a
 * component number and prepared with EstablishData and BindData before any filter or fetch;
 * articles use InitArticleNavigator for this step. Each entity kind has a Read method that copies
 * the current record into the entity, a write method that puts entity values into the record, and
 * a private Get method that tries key filters in a fixed order and reports whether one matched.
 * The public Add and Update methods build on that lookup: a match is written to and saved with
 * SaveRecord, while a miss starts a blank record with InitData and SetInitialValues, fills it,
 * inserts it with AddNew and reads the stored values back. The ChangedSince methods turn a UTC
 * instant into local time and build SQL filter text from column names the component supplies, with
 * asMaster choosing the filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElbeDor.Connector.VismaGlobal.Entities;
using RG_SRVLib.Interop;
using RG_SRVLib;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Makes sure a unit type row named article.UnitToSet exists for the article, adding one
        /// through a component-280 record when article.UnitTypes has no entry of that name. When
        /// asMaster is false it also deletes every other unit type row. Returns true when a row was
        /// added or when UnitToSet is null or empty, and false when a matching entry was already in
        /// the list. Both callers in this file pass asMaster true and ignore the result.
        /// </summary>
        private bool SaveUnitType(Article article, bool asMaster)
        {
            if (article == null)
            {
                throw new ArgumentNullException("article");
            }

            // This flag ends up true only when a matching entry already exists; adding a new row
            // leaves it false, which is why the method returns its negation.
            bool unitCreated = false;

            if (!string.IsNullOrEmpty(article.UnitToSet))
            {
                //Create unit type if it doesnt already excist in vismaglobal
                foreach (var unit in article.UnitTypes)
                {
                    // The string comparison is ordinal and case-sensitive, so "Box" and "box"
                    // count as different units and a second row would be added.
                    if (unit.Name == article.UnitToSet)
                    {
                        unitCreated = true;
                    }
                }
                if (!unitCreated)
                {
                    // The unit record is resolved first so that its name and number can be copied
                    // onto the new unit type row below.
                    var vismaUnit = GetOrSaveUnit(article.UnitToSet);
                    using (var globalComponent = new GlobalComponent(Server, 280))
                    {
                        globalComponent.EstablishData();
                        globalComponent.BindData();
                        globalComponent.InitData();
                        // InitData and SetInitialValues prepare a blank record with its defaults,
                        // and the three fields below are written over them.
                        globalComponent.SetInitialValues();

                        globalComponent.UpdateStr(4152, vismaUnit.Name);
                        globalComponent.UpdateInt(7527, vismaUnit.UnitNo.Value);
                        globalComponent.UpdateStr(4149, article.ArticleNo);

                        // The key is advanced before AddNew inserts the row. The inserted row's
                        // key, name and unit number are then read back from the component and
                        // appended to article.UnitTypes, so the in-memory list matches the stored
                        // rows.
                        globalComponent.IncrementPrimaryKey();
                        globalComponent.AddNew();

                        article.UnitTypes.Add(new Article.UnitType(globalComponent.GetInt(4150), globalComponent.GetStr(4152), globalComponent.GetInt(7527)));
                    }
                }
            }
            // Delete old unit types unless we are master
            if (!asMaster)
            {
                // The index only advances past kept rows, because removing a row shifts the next
                // one into slot i. Example: with rows pcs and box and UnitToSet box, pcs is
                // removed at i 0, box is then kept at i 0, and the loop stops at i 1. When
                // UnitToSet is null or empty, this loop removes every row whose name differs from
                // it.
                var i = 0;
                while (i < article.UnitTypes.Count)
                {
                    var row = article.UnitTypes[i];
                    if (row.Name != article.UnitToSet)
                    {
                        using (var globalComponent = new GlobalComponent(Server, 280))
                        {
                            globalComponent.EstablishData();
                            globalComponent.BindData();
                            // GetTableObjectName gives the column name used in filter text, and
                            // rows are matched on their UnitTypeNo, inserted unquoted as a number.
                            var filterQuery = string.Format(" {0} = {1} ", globalComponent.GetTableObjectName(4150), row.UnitTypeNo);
                            globalComponent.SetFilterRequeryStr(filterQuery);
                            if (globalComponent.FetchFirst(true))
                            {
                                globalComponent.DeleteEqual();
                            }
                            // The entry leaves the in-memory list whether or not a database row
                            // was fetched, so a row already missing from the database is simply
                            // dropped from the list.
                            article.UnitTypes.Remove(row);
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            return !unitCreated;

        }
        /// <summary>
        /// Update article in VISMA Global.
        /// </summary>
        /// <param name="article">Article entity</param>
        public void UpdateArticle(Article article)
        {
            if (article == null)
            {
                throw new ArgumentNullException("article");
            }

            // GetArticle is called with forEdit true. When it reports a match, the current record
            // is overwritten with UpdateVismaArticle and updateAll false, then saved; otherwise a
            // new record is created. Either way the unit type is synced afterwards with asMaster
            // true, so a missing unit row can be added but existing rows are never deleted.
            using (var globalComponent = new GlobalComponent(Server, 107))
            {
                InitArticleNavigator(globalComponent);
                if (GetArticle(globalComponent, article, true))
                {
                    UpdateVismaArticle(globalComponent, article, false);
                    globalComponent.SaveRecord();

                    // The unit type sync runs after SaveRecord, in a separate component, so the
                    // article record is already stored when its unit row is added.
                    SaveUnitType(article, true);
                }
                else
                {
                    // A new record cannot be added without an article number, so the exception
                    // names the article by its Name instead.
                    if (string.IsNullOrEmpty(article.ArticleNo))
                    {
                        throw new VismaGlobalClientException(string.Format("ArticleNo from article {0} must be set before adding article", article.Name));
                    }

                    // The blank record gets its defaults first, and UpdateVismaArticle then writes
                    // over them with updateAll true, as on every insert in this file.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();

                    UpdateVismaArticle(globalComponent, article, true);

                    globalComponent.AddNew();
                    // After AddNew the stored record, including any values it was given on insert,
                    // is read back into the caller's article; no search cache is used for this
                    // single read.
                    ReadArticle(globalComponent, article, null);

                    SaveUnitType(article, true);
                }

            }
        }

        /// <summary>
        /// Writes only the article's DalverenGUID onto the matching record and saves it. When
        /// GetArticle finds nothing, nothing is written and no error is raised.
        /// </summary>
        public void UpdateArticleGUID(Article article)
        {
            if (article == null)
            {
                throw new ArgumentNullException("article");
            }

            using (var globalComponent = new GlobalComponent(Server, 107))
            {
                InitArticleNavigator(globalComponent);
                // The GUID is copied before the lookup, so the value written is the one the caller
                // supplied, whatever the lookup does to the entity.
                var dalverenGUID = article.DalverenGUID;
                if (GetArticle(globalComponent, article, true))
                {
                    globalComponent.UpdateStr(9310, dalverenGUID);
                    globalComponent.SaveRecord();
                }

            }
        }

        /// <summary>
        /// Returns the articles chosen by a time-based filter, each read into a new Article entity.
        /// fromUtc must not have DateTimeKind.Local, because ConvertTimeFromUtc throws
        /// ArgumentException for such a value.
        /// </summary>
        public ICollection<Article> GetArticlesChangedSince(DateTime fromUtc, bool asMaster)
        {
            // The instant becomes this machine's local time and is then formatted to whole
            // seconds, so sub-second precision is dropped and a record stamped within the same
            // second passes the >= test. Example: 10:15:30.800 UTC in a UTC+1 zone becomes
            // '11:15:30', and a record stamped 11:15:30.100 is included.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (var globalComponent = new GlobalComponent(Server, 107))
            {
                InitArticleNavigator(globalComponent);
                string filterQuery;
                if (asMaster)
                {
                    // The master filter picks articles whose update time (or creation time when no
                    // update time is stored), or the {8} column, is at or after the start, and
                    // also articles whose tax class has a rate row already in force that was
                    // updated since then. Of those, it keeps only the ones described on the last
                    // line of the filter. Style 121 makes SQL Server parse the literal as
                    // yyyy-mm-dd hh:mi:ss, and the invariant culture keeps the formatted digits
                    // and separators independent of the thread culture.
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @"(IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                        OR {8} >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121)
                        OR exists (
	                        select 1 from {4} tr
	                        where tr.TaxClassNo = {3} and tr.ComeIntoForce <= GetDate()
	                        and tr.LastUpdate >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121)
                        )
                    )
                    and (IsNull({5}, '') <> '' or ({6} = 0 and IsNull({7}, '') <> '')) ", // {5} = DalverenGUID och {6} = NOT InActiveYesNo och {7} = ArticleNumber
                        globalComponent.GetTableObjectName(4109), // {0} = UpdatedDayTime
                        globalComponent.GetTableObjectName(4698), // {1} = CreatedDayTime
                        fromUtc, // {2} = dt
                        globalComponent.GetTableObjectName(2540), // {3} = TaxClassNo
                        globalComponent.GetTableName(187), // {4} = TaxBasis
                        globalComponent.GetTableObjectName(9310), // {5} = DalverenGUID
                        globalComponent.GetTableObjectName(2529), // {6} = InActiveYesNo
                        globalComponent.GetTableObjectName(1987), // {7} = ArticleNumber
                        globalComponent.GetTableObjectName(4982) //{8} = Deleted
                        );
                }
                else
                {
                    // The non-master filter picks active articles with an article number that were
                    // created at or after the start and have no DalverenGUID yet. Later edits to
                    // older articles are therefore not returned in this mode.
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                    and IsNull({2}, '') = '' and {3} = 0 and IsNull({4}, '') <> '' ", //{2} = dalverenGUID och {3} = NOT InActiveYesNo och {4} = ArticleNumber
                        globalComponent.GetTableObjectName(4698),
                        fromUtc,
                        globalComponent.GetTableObjectName(9310),
                        globalComponent.GetTableObjectName(2529),
                        globalComponent.GetTableObjectName(1987)
                        );
                }
                globalComponent.SetFilterRequeryStr(filterQuery);
                var list = new List<Article>();
                // The cache is created on the first row, and that same instance is passed to every
                // ReadArticle call in this loop; when there are no rows it is never created.
                SearchCache searchCache = null;
                // The do-while reads one entity per fetched row and stops when FetchNext returns
                // false; if FetchFirst finds nothing, an empty list is returned.
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        var entity = new ElbeDor.Connector.VismaGlobal.Entities.Article();
                        if (searchCache == null)
                        {
                            searchCache = new SearchCache();
                        }
                        ReadArticle(globalComponent, entity, searchCache);
                        list.Add(entity);
                    } while (globalComponent.FetchNext(false));
                }
                return list;
            }
        }

        /// <summary>
        /// Prepares the article component: after EstablishData it adds the related column pair 2540
        /// and 2541, then binds. The master filter in GetArticlesChangedSince refers to column
        /// 2540. UpdateArticle, UpdateArticleGUID and GetArticlesChangedSince use this helper in
        /// place of the plain EstablishData and BindData pair.
        /// </summary>
        private static void InitArticleNavigator(GlobalComponent globalComponent)
        {
            globalComponent.EstablishData();
            var masterChild = new[]
            {
                2540 
            };
            var masterParent = new[]
            {
                2541 
            };
            globalComponent.AddMoreColumns(masterChild, masterParent);
            globalComponent.BindData();
        }

        /// <summary>
        /// Copies the current art type record into the entity, including audit stamps and the
        /// DalverenGUID. Every mapped property is overwritten, so on a blank record the entity
        /// receives the defaults.
        /// </summary>
        private void ReadArtType(GlobalComponent globalComponent, ArtType entity)
        {
            entity.ArtTypeNo = globalComponent.GetInt(2099);
            entity.Name = globalComponent.GetStr(2100);
            entity.UtilityBits = globalComponent.GetStr(4248);
            entity.LastUpdate = globalComponent.GetTimeStamp(4986);
            entity.LastUpdatedBy = globalComponent.GetInt(4985);
            entity.Created = globalComponent.GetTimeStamp(4984);
            entity.CreatedBy = globalComponent.GetInt(4983);
            entity.DalverenGUID = globalComponent.GetStr(9311);
        }

        /// <summary>
        /// Writes only the name and the DalverenGUID, whatever updateAll says; ArtTypeNo and the
        /// audit fields are not written here.
        /// </summary>
        private void UpdateVismaArtType(GlobalComponent globalComponent, ArtType entity, bool updateAll)
        {
            globalComponent.UpdateStr(2100, entity.Name);
            globalComponent.UpdateStr(9311, entity.DalverenGUID);
        }
        /// <summary>
        /// Locates an art type by DalverenGUID first and then by ArtTypeNo, returning true on the
        /// first hit; a GUID miss falls through to the number search. With forEdit false a hit is
        /// read into artType. With forEdit true the entity is left untouched, and the fetched
        /// record stays current for the caller to write to.
        /// </summary>
        private bool GetArtType(GlobalComponent globalComponent, ArtType artType, bool forEdit)
        {
            if (artType == null)
            {
                throw new ArgumentNullException("artType");
            }

            string filterQuery;

            if (!string.IsNullOrEmpty(artType.DalverenGUID))
            {
                // Single quotes are doubled so the GUID stays one SQL string literal; for example
                // a'b becomes 'a''b'.
                filterQuery = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9311), artType.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadArtType(globalComponent, artType);
                    }
                    return true;
                }
            }

            if (artType.ArtTypeNo.HasValue)
            {
                filterQuery = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(2099), artType.ArtTypeNo);
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadArtType(globalComponent, artType);
                    }
                    return true;
                }
            }
            // On a miss in read mode the entity is still overwritten, with the defaults of a blank
            // record, including the caller's ArtTypeNo. Callers must therefore check the return
            // value before trusting the entity's fields.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadArtType(globalComponent, artType);
            }
            return false;
        }
        /// <summary>
        /// Opens its own component and looks up by GUID or number in read mode, so artType is
        /// filled on a hit and reset to blank-record defaults on a miss.
        /// </summary>
        public bool GetArtType(ArtType artType)
        {
            if (artType == null)
            {
                throw new ArgumentNullException("artType");
            }

            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetArtType(globalComponent, artType, false);
            }
        }
        /// <summary>
        /// The probe has only ArtTypeNo set, so only the number search can match. The filled entity
        /// is returned on a hit, and null otherwise.
        /// </summary>
        public ArtType GetArtTypeByNo(int artTypeNo)
        {
            ArtType artType = new ArtType();
            artType.ArtTypeNo = artTypeNo;
            if (GetArtType(artType))
            {
                return artType;
            }
            return null;
        }
        public ArtType GetArtTypeByDalverenGUID(string dalverenGUID)
        {
            // A null or empty GUID returns null without opening a component; otherwise only the
            // GUID search can match, because no number is set on the probe.
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }
            ArtType artType = new ArtType();
            artType.DalverenGUID = dalverenGUID;

            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return (GetArtType(globalComponent, artType, false)) ? artType : null;
            }

        }
        /// <summary>
        /// Inserts the art type unless a record already exists with its GUID or number. A new
        /// record gets the next primary key before AddNew, and ReadArtType then copies the stored
        /// row, including the new ArtTypeNo, back into artType.
        /// </summary>
        public void AddArtType(ArtType artType)
        {
            if (artType == null)
            {
                throw new ArgumentNullException("ArtType");
            }
            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetArtType(globalComponent, artType, true))
                {
                    // An existing record is saved only when its stored GUID differs from the
                    // entity's, and then only the GUID changes; a different name in the entity is
                    // not written. A record found by number has its GUID replaced with the
                    // entity's value.
                    if (globalComponent.GetStr(9311) != artType.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9311, artType.DalverenGUID);
                        globalComponent.SaveRecord();
                    }

                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaArtType(globalComponent, artType, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadArtType(globalComponent, artType);
                }
            }
        }
        /// <summary>
        /// Works as an upsert: a found record gets the name and GUID written and saved, while a
        /// missing one is inserted the same way AddArtType inserts.
        /// </summary>
        public void UpdateArtType(ArtType artType)
        {
            if (artType == null)
            {
                throw new ArgumentNullException("ArtType");
            }


            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetArtType(globalComponent, artType, true))
                {
                    UpdateVismaArtType(globalComponent, artType, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaArtType(globalComponent, artType, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadArtType(globalComponent, artType);
                }
            }
        }

        /// <summary>
        /// Writes only the GUID onto the record found by the entity's GUID or number; if no record
        /// is found, nothing is written.
        /// </summary>
        public void UpdateArtTypeGUID(ArtType artType)
        {
            if (artType == null)
            {
                throw new ArgumentNullException("artType");
            }

            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                var dalverenGUID = artType.DalverenGUID;
                // The lookup tries the GUID first, so a new GUID not yet stored misses there, and
                // the record is then found only if ArtTypeNo is set.
                if (GetArtType(globalComponent, artType, true))
                {
                    globalComponent.UpdateStr(9311, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Time handling is the same as in GetArticlesChangedSince. The master filter takes art
        /// types updated (or created, when no update stamp exists) since the start that have a GUID
        /// or a name. The non-master filter takes art types created since the start that have a
        /// name but no GUID yet.
        /// </summary>
        public ICollection<ArtType> GetArtTypesChangedSince(DateTime fromUtc, bool asMaster)
        {
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using (var globalComponent = new GlobalComponent(Server, 201))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filterQuery;
                if (asMaster)
                {
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                    and (IsNull({3}, '') <> '' or IsNull({4}, '') <> '') ", //{3} = dalverenGUID och {4} = Namn
                        globalComponent.GetTableObjectName(4986),
                        globalComponent.GetTableObjectName(4984), 
                        fromUtc,
                        globalComponent.GetTableObjectName(9311),
                        globalComponent.GetTableObjectName(2100)
                        );
                }
                else
                {
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                    and IsNull({2}, '') = '' and IsNull({3}, '') <> '' ", //{2} = dalverenGUID och {3} = Namn
                        globalComponent.GetTableObjectName(4984), 
                        fromUtc,
                        globalComponent.GetTableObjectName(9311),
                        globalComponent.GetTableObjectName(2100)
                        );
                }
                globalComponent.SetFilterRequeryStr(filterQuery);
                // Every matching row becomes a new ArtType; if no row matches, an empty list is
                // returned.
                var list = new List<ArtType>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        var entity = new ElbeDor.Connector.VismaGlobal.Entities.ArtType();
                        ReadArtType(globalComponent, entity);
                        list.Add(entity);
                    } while (globalComponent.FetchNext(false));
                }
                return list;
            }
        }

        /// <summary>
        /// Copies every mapped contact field from the current record, including Password and the
        /// audit stamps. InActiveYesNo and ZpiderImportProfileNo are narrowed to short by a cast.
        /// </summary>
        private void ReadContact(GlobalComponent globalComponent, Contact entity)
        {
            entity.Name = globalComponent.GetStr(1372);
            entity.CustomerNo = globalComponent.GetInt(2641);
            entity.SupplierNo = globalComponent.GetInt(2642);
            entity.Department = globalComponent.GetStr(2657);
            entity.Titel = globalComponent.GetStr(1374);
            entity.InternalTelephone = globalComponent.GetStr(1375);
            entity.Telefax = globalComponent.GetStr(1378);
            entity.EmailAddress = globalComponent.GetStr(1381);
            entity.MobileTelephone = globalComponent.GetStr(1377);
            entity.EmployeeNo = globalComponent.GetInt(1371);
            entity.NextContactDate = globalComponent.GetTimeStamp(1379);
            entity.Address1 = globalComponent.GetStr(1373);
            entity.PostOffice = globalComponent.GetStr(1370);
            entity.PostCode = globalComponent.GetStr(1369);
            entity.CountryNo = globalComponent.GetInt(1368);
            entity.ContactNo = globalComponent.GetInt(1367);
            entity.PrivateTelephone = globalComponent.GetStr(1376);
            entity.InActiveYesNo = (short)globalComponent.GetInt(2553);
            entity.PrivateEmailAddress = globalComponent.GetStr(2658);
            entity.AccessLevel = globalComponent.GetInt(2775);
            entity.Password = globalComponent.GetStr(2774);
            entity.Address3 = globalComponent.GetStr(4031);
            entity.Address2 = globalComponent.GetStr(4030);
            entity.LastUpdate = globalComponent.GetTimeStamp(4090);
            entity.UtilityBits = globalComponent.GetStr(4197);
            entity.LastUpdatedBy = globalComponent.GetInt(4767);
            entity.Created = globalComponent.GetTimeStamp(4766);
            entity.CreatedBy = globalComponent.GetInt(4765);
            entity.ZpiderImportProfileNo = (short)globalComponent.GetInt(7605);
            entity.DirectTelephone = globalComponent.GetStr(7884);
            entity.DalverenGUID = globalComponent.GetStr(9320);
        }

        /// <summary>
        /// Writes the entity into the current record. Null numbers become 0 and a null
        /// NextContactDate becomes DateTime.MinValue, so clearing a value in the entity stores that
        /// default. Password, UtilityBits, ContactNo and the audit fields are read by ReadContact
        /// but are not written here.
        /// </summary>
        private void UpdateVismaContact(GlobalComponent globalComponent, Contact entity, bool updateAll)
        {

            // CustomerNo is written only when updateAll is true, as on inserts, so updating an
            // existing contact never moves it to another customer.
            if (updateAll)
            {
                globalComponent.UpdateInt(2641, entity.CustomerNo ?? 0);
            }

            globalComponent.UpdateStr(1372, entity.Name);
            globalComponent.UpdateInt(2642, entity.SupplierNo ?? 0);
            globalComponent.UpdateStr(2657, entity.Department);
            globalComponent.UpdateStr(1374, entity.Titel);
            globalComponent.UpdateStr(1375, entity.InternalTelephone);
            globalComponent.UpdateStr(1378, entity.Telefax);
            globalComponent.UpdateStr(1381, entity.EmailAddress);
            globalComponent.UpdateStr(1377, entity.MobileTelephone);
            globalComponent.UpdateInt(1371, entity.EmployeeNo ?? 0);
            globalComponent.SetTimeStamp(1379, entity.NextContactDate ?? DateTime.MinValue);
            globalComponent.UpdateStr(1373, entity.Address1);
            globalComponent.UpdateStr(1370, entity.PostOffice);
            globalComponent.UpdateStr(1369, entity.PostCode);
            globalComponent.UpdateInt(1368, entity.CountryNo ?? 0);
            globalComponent.UpdateStr(1376, entity.PrivateTelephone);
            globalComponent.UpdateInt(2553, entity.InActiveYesNo ?? 0);
            globalComponent.UpdateStr(2658, entity.PrivateEmailAddress);
            globalComponent.UpdateInt(2775, entity.AccessLevel ?? 0);
            globalComponent.UpdateStr(4031, entity.Address3);
            globalComponent.UpdateStr(4030, entity.Address2);
            globalComponent.UpdateInt(7605, entity.ZpiderImportProfileNo ?? 0);
            globalComponent.UpdateStr(7884, entity.DirectTelephone);
            globalComponent.UpdateStr(9320, entity.DalverenGUID);
        }

        /// <summary>
        /// Tries three keys in order: DalverenGUID, then ContactNo, then CustomerNo together with
        /// an exact Name match. The first hit wins, and later keys are not checked. Read mode and
        /// edit mode behave as in GetArtType, including filling the entity with blank-record
        /// defaults on a miss in read mode.
        /// </summary>
        private bool GetContact(GlobalComponent globalComponent, Contact contact, bool forEdit)
        {
            if (contact == null)
            {
                throw new ArgumentNullException("Contact");
            }

            string filterQuery;

            if (!string.IsNullOrEmpty(contact.DalverenGUID))
            {
                filterQuery = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9320), contact.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadContact(globalComponent, contact);
                    }
                    return true;
                }
            }

            if (contact.ContactNo.HasValue)
            {
                filterQuery = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(1367), contact.ContactNo.Value);
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadContact(globalComponent, contact);
                    }
                    return true;
                }
            }

            if (contact.CustomerNo.HasValue && !string.IsNullOrEmpty(contact.Name))
            {
                // Example: CustomerNo 1001 and Name Shop's desk produce a filter where the
                // customer column equals 1001 and the name column equals 'Shop''s desk'. If two
                // contacts of that customer share the name, the first one fetched is used.
                filterQuery = string.Format(" {0} = {1} and {2} = '{3}' ", globalComponent.GetTableObjectName(2641), contact.CustomerNo.Value, globalComponent.GetTableObjectName(1372), contact.Name.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadContact(globalComponent, contact);
                    }
                    return true;
                }
            }

            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadContact(globalComponent, contact);
            }
            return false;
        }

        /// <summary>
        /// Public read-mode lookup: the contact is filled from the first key that matches, and on a
        /// miss it holds blank-record defaults while false is returned.
        /// </summary>
        public bool GetContact(Contact contact)
        {
            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetContact(globalComponent, contact, false);
            }
        }

        public Contact GetContactByContactName(int customerNo, string contactName)
        {
            // Only CustomerNo and Name are set on the probe, so only the third lookup step can
            // match; a null or empty contactName skips that step and null is returned.
            var entity = new Contact();
            entity.CustomerNo = customerNo;
            entity.Name = contactName;

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetContact(globalComponent, entity, false) ? entity : null;
            }
        }

        public Contact GetContactByContactNo(int contactNo)
        {
            // Only ContactNo is set on the probe, so only the second lookup step can match, and a
            // miss returns null.
            var entity = new Contact();
            entity.ContactNo = contactNo;

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetContact(globalComponent, entity, false) ? entity : null;
            }
        }

        public Contact GetContactByDalverenGUID(string dalverenGUID)
        {
            // A null or empty GUID returns null without opening a component; otherwise only the
            // GUID step can match.
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }
            var entity = new Contact();
            entity.DalverenGUID = dalverenGUID;

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                return GetContact(globalComponent, entity, false) ? entity : null;
            }
        }

        /// <summary>
        /// Fills contact with the defaults of a new contact record without storing anything,
        /// because no AddNew or SaveRecord follows. contact must be non-null, since its CustomerNo
        /// is read directly.
        /// </summary>
        public void InitializeContact(Contact contact)
        {
            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                globalComponent.InitData();
                // A set CustomerNo is written after InitData and before SetInitialValues, so it is
                // already on the blank record when the defaults are applied.
                if (contact.CustomerNo.HasValue)
                {
                    globalComponent.UpdateInt(2641, contact.CustomerNo.Value);
                }
                globalComponent.SetInitialValues();
                ReadContact(globalComponent, contact);
            }
        }

        /// <summary>
        /// Works like AddArtType: an existing contact found by GUID, number, or customer plus name
        /// only gets its GUID synced. Otherwise a new record with the next key is inserted with
        /// every field, CustomerNo included, and read back into contact.
        /// </summary>
        public void AddContact(Contact contact)
        {
            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetContact(globalComponent, contact, true))
                {
                    // The save is skipped when the stored GUID already equals the entity's, so a
                    // repeated AddContact on a linked contact writes nothing.
                    if (globalComponent.GetStr(9320) != contact.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9320, contact.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaContact(globalComponent, contact, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadContact(globalComponent, contact);
                }
            }
        }

        /// <summary>
        /// Works as an upsert: a found contact is rewritten with updateAll false, which keeps its
        /// stored CustomerNo, while a missing one is inserted as in AddContact.
        /// </summary>
        public void UpdateContact(Contact contact)
        {
            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetContact(globalComponent, contact, true))
                {
                    UpdateVismaContact(globalComponent, contact, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaContact(globalComponent, contact, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadContact(globalComponent, contact);
                }
            }
        }

        /// <summary>
        /// Writes only the GUID. Because the lookup tries the GUID first, a GUID not yet stored is
        /// found instead by ContactNo, or by CustomerNo and Name, which must be set for the write
        /// to happen.
        /// </summary>
        public void UpdateContactGUID(Contact contact)
        {
            if (contact == null)
            {
                throw new ArgumentNullException("contact");
            }

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                var dalverenGUID = contact.DalverenGUID;
                if (GetContact(globalComponent, contact, true))
                {
                    globalComponent.UpdateStr(9320, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Master mode returns contacts updated (or created, when no update stamp exists) since the
        /// start that have a GUID or are active. Non-master mode has no date condition: it returns
        /// every active contact without a GUID, whatever fromUtc is.
        /// </summary>
        public ICollection<Contact> GetContactsChangedSince(DateTime fromUtc, bool asMaster)
        {
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filterQuery;
                if (asMaster)
                {
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                    and (IsNull({3}, '') <> '' or {4} = 0) ", //{3} = dalverenGUID och {4} = NOT InActiveYesNo 
                        globalComponent.GetTableObjectName(4090), //{0} = UpdatedDatetime
                        globalComponent.GetTableObjectName(4766),  //{1} = CreatedDatetime
                        fromUtc,
                        globalComponent.GetTableObjectName(9320),  //{3} = dalverenGUID
                        globalComponent.GetTableObjectName(2553) //{4} = NOT InActiveYesNo
                        );
                }
                else
                {
                    filterQuery = string.Format(CultureInfo.InvariantCulture,
                    @" IsNull({0}, '') = '' and {1} = 0 ", //{0} = dalverenGUID och {1} = NOT InActiveYesNo 
                        globalComponent.GetTableObjectName(9320),
                        globalComponent.GetTableObjectName(2553)
                        );
                }
                globalComponent.SetFilterRequeryStr(filterQuery);
                var list = new List<Contact>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        var entity = new ElbeDor.Connector.VismaGlobal.Entities.Contact();
                        ReadContact(globalComponent, entity);
                        list.Add(entity);
                    } while (globalComponent.FetchNext(false));
                }
                return list;
            }
        }

        /// <summary>
        /// Returns every contact of the customer, active or not, with no date or GUID condition;
        /// customerNo goes into the filter as a plain number.
        /// </summary>
        public ICollection<Entities.Contact> GetAllCustomerContacts(int customerNo)
        {
            using (var globalComponent = new GlobalComponent(Server, 128))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filterQuery;

                filterQuery = string.Format(" {0} = {1} ",
                    globalComponent.GetTableObjectName(2641),
                    customerNo
                    );

                globalComponent.SetFilterRequeryStr(filterQuery);
                var list = new List<Contact>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        var entity = new ElbeDor.Connector.VismaGlobal.Entities.Contact();
                        ReadContact(globalComponent, entity);
                        list.Add(entity);
                    } while (globalComponent.FetchNext(false));
                }
                return list;
            }
        }

        /// <summary>
        /// Copies the current country record into the entity; nothing in this file writes countries
        /// back.
        /// </summary>
        private void ReadCountry(GlobalComponent globalComponent, Country entity)
        {
            entity.CountryNo = globalComponent.GetInt(1388);
            entity.Name = globalComponent.GetStr(1390);
            entity.LanguageNo = globalComponent.GetInt(1394);
            entity.CurrencyNo = globalComponent.GetInt(1389);
            entity.Alfa2Code = globalComponent.GetStr(1391);
            entity.Alfa3Code = globalComponent.GetStr(1392);
            entity.VehicleCode = globalComponent.GetStr(1393);
            entity.PostalRateZoneNo = globalComponent.GetInt(5544);
            entity.LastUpdate = globalComponent.GetTimeStamp(4091);
            entity.UtilityBits = globalComponent.GetStr(4199);
            entity.LastUpdatedBy = globalComponent.GetInt(4774);
            entity.Created = globalComponent.GetTimeStamp(4773);
            entity.CreatedBy = globalComponent.GetInt(4772);
            entity.CountryType = globalComponent.GetInt(5540);
        }

        /// <summary>
        /// Tries CountryNo, Alfa2Code, Alfa3Code and then Name, returning true on the first hit.
        /// FetchFirst is called with false whatever forEdit is. Unlike the art type and contact
        /// lookups, a miss leaves the entity as given and does not load defaults.
        /// </summary>
        private bool GetCountry(GlobalComponent globalComponent, Country country, bool forEdit)
        {
            if (country == null)
            {
                throw new ArgumentNullException("Country");
            }

            string filterQuery;
            if (country.CountryNo.HasValue)
            {
                filterQuery = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(1388), country.CountryNo);
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCountry(globalComponent, country);
                    }
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(country.Alfa2Code))
            {
                // Codes and names are matched by exact SQL equality after single quotes are
                // doubled; this code does no trimming or case change.
                filterQuery = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(1391), country.Alfa2Code.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCountry(globalComponent, country);
                    }
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(country.Alfa3Code))
            {
                filterQuery = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(1392), country.Alfa3Code.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCountry(globalComponent, country);
                    }
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(country.Name))
            {
                filterQuery = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(1390), country.Name.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterQuery);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCountry(globalComponent, country);
                    }
                    return true;
                }
            }
            return false;
        }

        public Country GetCountryByCountryNo(int countryNo)
        {
            // Only CountryNo is set on the probe, so only the first lookup step can match, and
            // null is returned on a miss.
            var country = new Country();
            country.CountryNo = countryNo;

            using (var globalComponent = new GlobalComponent(Server, 131))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetCountry(globalComponent, country, false))
                {
                    return country;
                }
                else
                {
                    return null;
                }
            }
        }

        public Country GetCountryByCode2(string code2)
        {
            // Only the two-letter code step can match; a null or empty code2 skips it, so null is
            // returned.
            var country = new Country();
            country.Alfa2Code = code2;

            using (var globalComponent = new GlobalComponent(Server, 131))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetCountry(globalComponent, country, false))
                {
                    return country;
                }
                else
                {
                    return null;
                }
            }
        }

        public Country GetCountryByName(string countryName)
        {
            // Only the name step can match, as an exact equality on the stored name; a null or
            // empty countryName returns null.
            var country = new Country();
            country.Name = countryName;

            using (var globalComponent = new GlobalComponent(Server, 131))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetCountry(globalComponent, country, false))
                {
                    return country;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}

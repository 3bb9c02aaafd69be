/*
 * Maps Department entities to and from the DEPARTMENT table through a GlobalComponent cursor.
 * ReadDepartment copies the current record into an entity, and UpdateVismaDepartment writes an
 * entity onto the current record. The private GetDepartment positions the cursor by department
 * number and then by GUID. Each public method opens its own component, calls EstablishData then
 * BindData, and disposes it on exit. Add and Update look the record up first and insert when none
 * matches, while GetDepartmentsChangedSince lists records by a time and link filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;
using RG_SRVLib;
using RG_SRVLib.Interop;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {

        /// <summary>
        /// Copies every mapped column of the current record, including the audit fields and
        /// UtilityBits, into the entity. UpdateVismaDepartment never writes DepNo, UtilityBits or
        /// the audit fields back.
        /// </summary>
        private void ReadDepartment(GlobalComponent globalComponent, Department entity)
        {

            entity.DepNo = globalComponent.GetInt(FieldConstants.DEP_NO);
            entity.Name = globalComponent.GetStr(FieldConstants.DEP_NAME);
            entity.StartTime = globalComponent.GetTimeStamp(FieldConstants.DEP_STARTTIME);
            entity.StopTime = globalComponent.GetTimeStamp(FieldConstants.DEP_STOPTIME);
            entity.TransferNewYearYesNo = (short?)globalComponent.GetInt(FieldConstants.DEP_TRANSFERNY);
            entity.InActiveYesNo = (short?)globalComponent.GetInt(FieldConstants.DEP_INACTIVEYESNO);
            entity.LastUpdate = globalComponent.GetTimeStamp(FieldConstants.DEP_LASTUPDATE);
            entity.UtilityBits = globalComponent.GetStr(FieldConstants.DEP_UTILITYBITS);
            entity.LastUpdatedBy = globalComponent.GetInt(FieldConstants.DEP_LASTUPDATEDBY);
            entity.Created = globalComponent.GetTimeStamp(FieldConstants.DEP_CREATEDDATE);
            entity.CreatedBy = globalComponent.GetInt(FieldConstants.DEP_CREATEDBY);
            entity.RespEmployeeNo = globalComponent.GetInt(FieldConstants.DEP_RESPEMPLOYEENO);
            entity.DalverenGUID = globalComponent.GetStr(FieldConstants.DEP_SEVERAGUID);
        }

        /// <summary>
        /// Writes the editable columns only. updateAll is not consulted, so inserts and updates
        /// write the same set. Null values are stored as defaults: a null StartTime becomes
        /// default(DateTime), and a null InActiveYesNo becomes 0.
        /// </summary>
        private void UpdateVismaDepartment(GlobalComponent globalComponent, Department entity, bool updateAll)
        {

            globalComponent.UpdateStr(FieldConstants.DEP_NAME, entity.Name);
            globalComponent.SetTimeStamp(FieldConstants.DEP_STARTTIME, entity.StartTime.GetValueOrDefault());
            globalComponent.SetTimeStamp(FieldConstants.DEP_STOPTIME, entity.StopTime.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.DEP_TRANSFERNY, entity.TransferNewYearYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.DEP_INACTIVEYESNO, entity.InActiveYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(FieldConstants.DEP_RESPEMPLOYEENO, entity.RespEmployeeNo.GetValueOrDefault());
            globalComponent.UpdateStr(FieldConstants.DEP_SEVERAGUID, entity.DalverenGUID);
        }

        /// <summary>
        /// Looks first by DepNo and then, when that is null or matches nothing, by DalverenGUID.
        /// With forEdit true a hit only positions the cursor and leaves the entity untouched, so
        /// the caller can write its own values onto the record. With forEdit false the found record
        /// is read into the entity.
        /// </summary>
        private bool GetDepartment(GlobalComponent globalComponent, Department department, bool forEdit)
        {
            if (department == null)
            {
                throw new ArgumentNullException("department");
            }

            string filterStr;

            if (department.DepNo != null)
            {
                // The number is compared as a quoted literal. For example, DepNo 12 gives "
                // <qualified DEP_NO> = '12'".
                filterStr = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(FieldConstants.DEP_NO), department.DepNo);
                globalComponent.SetFilterRequeryStr(filterStr);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadDepartment(globalComponent, department);
                    }
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(department.DalverenGUID))
            {

                // Single quotes in the GUID are doubled so it stays one SQL string literal; ab'c
                // becomes 'ab''c'.
                filterStr = string.Format(" {0} = '{1}'",
                    globalComponent.GetTableObjectName(FieldConstants.DEP_SEVERAGUID), department.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterStr);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadDepartment(globalComponent, department);
                    }
                    return true;
                }
            }

            // On a read miss the entity is overwritten from a freshly initialised blank record, so
            // the caller's DepNo and GUID are replaced by initial values. On an edit miss the
            // entity is left as given for the insert that follows.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadDepartment(globalComponent, department);
            }
            return false;
        }

        /// <summary>
        /// Returns whether a record matched; the entity is filled either way, with blank initial
        /// values on a miss.
        /// </summary>
        public bool GetDepartment(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException("department");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEPARTMENT))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetDepartment(globalComponent, department, false);
            }
        }

        /// <summary>
        /// Returns null on a miss, because the probe has then been overwritten with blank values.
        /// </summary>
        public Department GetDepartmentByNo(int departmentNo)
        {
            Department department = new Department();
            department.DepNo = departmentNo;
            if (GetDepartment(department))
            {
                return department;
            }
            return null;
        }

        /// <summary>
        /// When the department exists, only its GUID is synchronised, and saved only if it differs;
        /// other fields stay unchanged. A record found by GUID already carries that GUID, so the
        /// write happens only for a number match with a different GUID. Otherwise the entity is
        /// inserted and read back into the object.
        /// </summary>
        public void AddDepartment(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException("department");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEPARTMENT))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetDepartment(globalComponent, department, true))
                {
                    if (globalComponent.GetStr(FieldConstants.DEP_SEVERAGUID) != department.DalverenGUID)
                    {
                        globalComponent.UpdateStr(FieldConstants.DEP_SEVERAGUID, department.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaDepartment(globalComponent, department, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadDepartment(globalComponent, department);
                }
            }
        }

        /// <summary>
        /// Upsert: a matched record receives all editable fields and is saved; no match inserts the
        /// entity as in AddDepartment.
        /// </summary>
        public void UpdateDepartment(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException("department");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEPARTMENT))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetDepartment(globalComponent, department, true))
                {
                    UpdateVismaDepartment(globalComponent, department, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaDepartment(globalComponent, department, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadDepartment(globalComponent, department);
                }
            }
        }

        /// <summary>
        /// Writes the entity's GUID onto the matched record only. When neither DepNo nor GUID
        /// matches, nothing is written and no record is created.
        /// </summary>
        public void UpdateDepartmentGUID(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException("department");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEPARTMENT))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string dalverenGUID = department.DalverenGUID;

                if (GetDepartment(globalComponent, department, true))
                {
                    globalComponent.UpdateStr(FieldConstants.DEP_SEVERAGUID, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// With asMaster true, returns departments changed (last update, or creation when that is
        /// null) at or after fromUtc that are active or already have a GUID. With asMaster false,
        /// returns only active departments created at or after fromUtc that have no GUID yet. For
        /// example, an inactive department without a GUID is left out by both. Rows come in fetch
        /// order, as no ordering is set.
        /// </summary>
        public ICollection<Department> GetDepartmentsChangedSince(DateTime fromUtc, bool asMaster)
        {
            // fromUtc is shifted to this machine's local zone and formatted with invariant culture
            // as yyyy-MM-dd HH:mm:ss, the form SQL style 121 reads.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEPARTMENT))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                string filter;
                if (asMaster)
                {
                    filter = string.Format(CultureInfo.InvariantCulture, @" IsNull({0}, {1}) >= convert(datetime, '{2:yyyy-MM-dd HH:mm:ss}', 121) 
                    and ({3} = 0 or IsNull({4}, '') <> '')",
                              globalComponent.GetTableObjectName(FieldConstants.DEP_LASTUPDATE),
                              globalComponent.GetTableObjectName(FieldConstants.DEP_CREATEDDATE),
                              fromUtc,
                              globalComponent.GetTableObjectName(FieldConstants.DEP_INACTIVEYESNO),
                              globalComponent.GetTableObjectName(FieldConstants.DEP_SEVERAGUID)
                        );
                }
                else
                {
                    filter = string.Format(CultureInfo.InvariantCulture, @" {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) 
                    and {2} = 0 and IsNull({3}, '') = '' ",
                              globalComponent.GetTableObjectName(FieldConstants.DEP_CREATEDDATE),
                              fromUtc,
                              globalComponent.GetTableObjectName(FieldConstants.DEP_INACTIVEYESNO),
                              globalComponent.GetTableObjectName(FieldConstants.DEP_SEVERAGUID)
                        );
                }
                globalComponent.SetFilterRequeryStr(filter);

                List<Department> result = new List<Department>();
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        Department entity = new Department();
                        ReadDepartment(globalComponent, entity);
                        result.Add(entity);
                    }
                    while (globalComponent.FetchNext(false));
                }

                return result;
            }
        }
    }
}

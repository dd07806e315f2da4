/*
 * Imports the rows of a DataTable into a database table through XPO. ImportTable finds the table's
 * XPClassInfo in the connection's DataTableClasses, adding the table first when UpdateSchema
 * allows. It then settles which column is the ID and, in name or query mapping modes, pairs
 * DataTable columns with database columns by position. Each row is inserted or updated as an
 * XpoDataTableObject. In ABORT and ROLLBACK modes all writes go through one UnitOfWork transaction
 * that is committed at the end or rolled back on failure. Otherwise rows are saved on the
 * connection's shared Session and failures are only recorded. The returned ImportResult carries
 * row errors, conversion errors and the abort flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo
{

    public class XpoDataTableImporter
    {
        XpoThreadSafeConnection m_connection;
        /// <summary>
        /// Written after every ImportTable call that reaches its end, even an aborted one. It keeps
        /// the previous value when ImportTable throws before its try block, e.g. for an unknown
        /// table.
        /// </summary>
        long m_elapsedMilliseconds;

        public XpoDataTableImporter(XpoThreadSafeConnection connection)
        {
            m_connection = connection;
        }
        public long ElapsedMilliseconds
        {
            get
            {
                return m_elapsedMilliseconds;
            }
        }
        /// <summary>
        /// Mutates settings: IDColumnName is filled in or rewritten, and the caller sees that.
        /// Failures inside the import loop are reported in the result instead of being thrown.
        /// </summary>
        public ImportResult ImportTable(DataTable table, ImportSettings settings)
        {

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // settings.TableName takes precedence over the DataTable's own name.
            string tableName = settings.TableName;
            if (String.IsNullOrEmpty(tableName))
                tableName = table.TableName;

            XPClassInfo classInfo = m_connection.DataTableClasses.ContainsKey(tableName) ? m_connection.DataTableClasses[tableName] : null;
            var dbConn = m_connection.GetDbConnection(false);

            // The update date and flag fields are written only when they are named in settings and
            // the DataTable also has such a column.
            var updateDateUpdatable = !String.IsNullOrEmpty(settings.UpdateDateFieldName) && table.Columns.Contains(settings.UpdateDateFieldName);
            var updateFlagUpdatable = !String.IsNullOrEmpty(settings.UpdateFlagFieldName) && table.Columns.Contains(settings.UpdateFlagFieldName);
            // colDataReaderIndex maps DataTable column name to database column name and is filled
            // only in BY_NAME and BY_MAPPING_QUERY modes. These dictionaries compare keys
            // case-insensitively.
            Dictionary<string, string> colDataReaderIndex = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            Dictionary<string, Type> xpColType = new Dictionary<string, Type>(StringComparer.CurrentCultureIgnoreCase);
            Dictionary<string, int> colLength = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // Keyed by ConversionError.Key, so a later error with the same key replaces the
            // earlier one.
            Dictionary<string, ConversionError> convErrors = new Dictionary<string, ConversionError>(StringComparer.CurrentCultureIgnoreCase);
            bool nameMapping = false;

            if (classInfo == null)
            {
                if (settings.UpdateSchema)
                {
                    m_connection.AddTable(table, tableName);
                    classInfo = m_connection.DataTableClasses.ContainsKey(tableName) ? m_connection.DataTableClasses[tableName] : null;
                }
                else
                {
                    throw new ArgumentException("Unknown database table " + tableName + ". Ensure table is present.");
                }
            }

            // Records the CLR type of every persistent member; the conversion steps use these as
            // target types for Convert.ChangeType.
            foreach (XPMemberInfo mInfo in classInfo.Members.Where((i) => { return i.IsPersistent; }))
            {
                xpColType[mInfo.Name] = mInfo.MemberType;
            }

            // The default ID column is "ID", then "RowIndex", then the class key property, and
            // finally the first DataTable column.
            if (String.IsNullOrEmpty(settings.IDColumnName))
            {
                if (table.Columns.Contains("ID"))
                    settings.IDColumnName = "ID";
                else if (table.Columns.Contains("RowIndex"))
                    settings.IDColumnName = "RowIndex";
                else
                {
                    if (m_connection.DataTableClasses.ContainsKey(tableName))
                    {
                        XPClassInfo tableClassInfo = m_connection.DataTableClasses[tableName];
                        settings.IDColumnName = tableClassInfo.KeyProperty.Name;
                    }
                    if (String.IsNullOrEmpty(settings.IDColumnName))
                        settings.IDColumnName = table.Columns[0].ColumnName;
                }
            }
            // Columns are paired by ordinal up to the shorter column count. For example, DataTable
            // columns (Code, Name, Qty) against query columns (ART_CODE, ART_NAME) give
            // Code→ART_CODE and Name→ART_NAME. Qty stays unmapped and is later skipped.
            if (settings.MappingMode == FieldMappingMode.BY_NAME || settings.MappingMode == FieldMappingMode.BY_MAPPING_QUERY)
            {
                string sql = null;
                if (settings.MappingMode == FieldMappingMode.BY_MAPPING_QUERY)
                {
                    sql = settings.MappingSQL;
                }
                else
                {
                    sql = "SELECT * FROM " + dbConn.EscapeName(tableName);
                }

                var schemaTable = dbConn.GetDataTableSchema(sql);
                int minCount = schemaTable.Columns.Count > table.Columns.Count ? table.Columns.Count : schemaTable.Columns.Count;
                for (int ordCounter = 0; ordCounter < minCount; ordCounter++)
                {
                    string tableColName = table.Columns[ordCounter].ColumnName;
                    string dbColName = schemaTable.Columns[ordCounter].ColumnName;
                    // The ID may have been given as a database column name, so it is rewritten to
                    // the DataTable name because row values are read by DataTable name. This
                    // comparison is case-sensitive.
                    if (String.Compare(settings.IDColumnName, dbColName) == 0)
                        settings.IDColumnName = tableColName;
                    colDataReaderIndex[table.Columns[ordCounter].ColumnName] = schemaTable.Columns[ordCounter].ColumnName;
                    colLength[table.Columns[ordCounter].ColumnName] = schemaTable.Columns[ordCounter].MaxLength;
                }
                // From here on, DataTable columns without a mapping are skipped instead of being
                // written under their own name.
                nameMapping = true;
            }

            int rowIndex = 0;
            DevExpress.Xpo.Session session = m_connection.Session;
            ImportResult importResult = new ImportResult();
            bool committed = false;

            if (settings.ErrorMode == ImportErrorMode.ABORT || settings.ErrorMode == ImportErrorMode.ROLLBACK)
            {
                // The transactional modes use a separate UnitOfWork on the same data layer so that
                // everything can be rolled back together. The other modes write through the shared
                // Session.
                session = new UnitOfWork(session.DataLayer) ;
                session.ExplicitBeginTransaction();
            }

            try
            {
                if (settings.ImportMode == ImportMode.FULL)
                {
                    // FULL mode empties the table before inserting: DELETE inside the transaction,
                    // TRUNCATE when no UnitOfWork is used.
                    string sqlFL = (session is UnitOfWork ? "DELETE FROM " : "TRUNCATE TABLE ") + dbConn.EscapeName(tableName);
                    session.ExecuteScalar(sqlFL);
                }

                foreach (DataRow row in table.Rows)
                {
                    bool rowModified = false; XpoDataTableObject xObj = null;
                
                    // KEEP_VALUES looks up the existing object by ID. The criteria uses the
                    // database column name, while the value is read from the row by its DataTable
                    // name.
                    if (settings.ImportMode == ImportMode.KEEP_VALUES)
                    {
                        string idColName = settings.IDColumnName;
                        if (colDataReaderIndex.ContainsKey(idColName))
                            idColName = colDataReaderIndex[idColName];
                        xObj = (XpoDataTableObject)session.FindObject(classInfo, CriteriaOperator.Parse(idColName + " = ?", row[settings.IDColumnName]));
                        if (xObj != null)
                        {
                            // Compares column by column and stops at the first difference. The
                            // update date and flag columns are skipped so that they alone never
                            // mark a row as changed.
                            for (int colIndex = 0; colIndex < table.Columns.Count; colIndex++)
                            {
                                DataColumn col = table.Columns[colIndex];
                                if (String.Compare(col.ColumnName, settings.UpdateDateFieldName, true) != 0 &&
                                    String.Compare(col.ColumnName, settings.UpdateFlagFieldName, true) != 0)
                                {
                                    string colName = col.ColumnName;
                                    if (colDataReaderIndex.ContainsKey(colName))
                                        colName = colDataReaderIndex[colName];
                                    else if (nameMapping) continue;
                                    var value = row[col.ColumnName];
                                    var existingValue = xObj.GetMemberValue(colName);
                                    // DBNull becomes null so that comparisons and SetMemberValue
                                    // see a plain null.
                                    if (value == DBNull.Value) value = null;
                                    // Converts only when the value's type differs from the member
                                    // type, and empty strings become null. For example, the string
                                    // "12" for an Int32 member becomes 12.
                                    if (settings.ConvertTypes && value != null && !value.GetType().Equals(xpColType[colName]))
                                    {
                                        if (ConversionUtils.IsEmptyString(value))
                                            value = null;
                                        else
                                        {
                                            try
                                            {
                                                value = Convert.ChangeType(value, xpColType[colName]);
                                            }
                                            catch (Exception)
                                            {
                                                // On a failed conversion the existing value is kept,
                                                // so the column compares as unchanged, but the error
                                                // is still recorded.
                                                value = existingValue;
                                                ConversionError cE = new ConversionError()
                                                {
                                                    ColIndex = colIndex,
                                                    RowIndex = rowIndex,
                                                    ColName = col.ColumnName
                                                };
                                                convErrors[cE.Key] = cE;
                                            }
                                        }
                                    }
                                    // A change is null to a value, or an existing value that does
                                    // not Equals the new one; an existing value against a new null
                                    // counts as a change.
                                    if ((existingValue == null && value != null) || existingValue != null && !existingValue.Equals(value))
                                    {
                                        rowModified = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                            rowModified = true;
                    }
                    else
                        rowModified = true;
                    // In modes other than KEEP_VALUES every row reaches this point with xObj null,
                    // so every row is inserted as a new object.
                    if (rowModified)
                    {
                        try
                        {
                            // Collects only this row's conversion failures. Each failed value is
                            // written as null.
                            List<ConversionError> rowError = new List<ConversionError>();
                            bool isUpdate = true;
                            if (xObj == null)
                            {
                                xObj = (XpoDataTableObject)classInfo.CreateNewObject(session);
                                // isUpdate later drives the update flag: true for objects found by
                                // ID, false for newly created ones.
                                isUpdate = false;
                            }
                            for (int colIndex = 0; colIndex < table.Columns.Count; colIndex++)
                            {
                                DataColumn col = table.Columns[colIndex];
                                var value = row[col.ColumnName];
                                string colName = col.ColumnName;
                                if (colDataReaderIndex.ContainsKey(colName))
                                    colName = colDataReaderIndex[colName];
                                else if (nameMapping)  continue;
                                if (value == DBNull.Value) value = null;
                                if (settings.ConvertTypes && value != null && !value.GetType().Equals(xpColType[colName]))
                                {
                                    if (ConversionUtils.IsEmptyString(value))
                                        value = null;
                                    else
                                    {
                                        try
                                        {
                                            value = Convert.ChangeType(value, xpColType[colName]);
                                        }
                                        catch (Exception)
                                        {
                                            ConversionError cE = new ConversionError()
                                            {
                                                ColIndex = colIndex,
                                                RowIndex = rowIndex,
                                                ColName = col.ColumnName,
                                                SourceValue = value,
                                                DestinationType = xpColType[colName].Name
                                            };
                                            convErrors[cE.Key] = cE;
                                            value = null; rowError.Add(cE);
                                        }
                                    }
                                }
                                xObj.SetMemberValue(colName, value);
                            }
                            // Throwing here skips Save for the row and lands in the per-row catch
                            // below.
                            if (settings.ConversionErrorMode == ConversionErrorMode.ON_ERROR_ABORT_ROW && rowError.Count > 0)
                            {
                                throw new ConversionException(rowError);
                            }

                            if (updateFlagUpdatable)
                                xObj.SetMemberValue(settings.UpdateFlagFieldName, isUpdate);
                            // The update date is the local time of this save.
                            if (updateDateUpdatable)
                                xObj.SetMemberValue(settings.UpdateDateFieldName, DateTime.Now);

                            xObj.Save();
                        }
                        catch (Exception exc)
                        {
                            // Records the failing row's index and values. In ABORT and ROLLBACK
                            // modes a new exception ends the loop; the outer catch then adds a
                            // second error with row index -1. Other modes carry on with the next
                            // row.
                            ImportError imp = new ImportError();
                            imp.ErrorMessage = exc.Message;
                            imp.ExceptionType = exc.GetType().FullName;
                            imp.RowIndex = rowIndex;
                            imp.RowValues = row.ItemArray;
                            importResult.Errors.Add(imp);
                            if (settings.ErrorMode == ImportErrorMode.ABORT || settings.ErrorMode == ImportErrorMode.ROLLBACK)
                            {
                                importResult.Aborted = true;
                                throw new Exception("Aborted import because of import or conversion error");

                            }
                        }
                    }
                    // Counts every DataRow, including unchanged and failed ones, so the error row
                    // indexes match positions in table.Rows.
                    rowIndex++;
                }
                // The UnitOfWork changes are committed before the explicit transaction. Setting
                // committed afterwards keeps the finally block from rolling back.
                if (session is UnitOfWork)
                {
                    ((UnitOfWork)session).CommitChanges();
                    session.ExplicitCommitTransaction();
                }

                committed = true;
            }
            catch (Exception exc)
            {
                // Any failure inside the try, including a deliberate abort, ends as a row-less
                // error and sets Aborted; the exception is not rethrown.
                ImportError imp = new ImportError();
                imp.RowIndex = -1;
                imp.ExceptionType = exc.GetType().FullName;
                imp.ErrorMessage = exc.Message;
                importResult.Errors.Add(imp);
                importResult.Aborted = true;
            }
            finally
            {
                // Only a UnitOfWork is rolled back; rows already saved on the shared Session stay.
                // Errors during rollback are swallowed so that the result is still returned.
                if (!committed)
                {
                    try
                    {
                        if (session is UnitOfWork)
                        {
                            session.DropChanges();
                            session.ExplicitRollbackTransaction();
                        }
                    }
                    catch (Exception) { }
                }
            }
            stopWatch.Stop();
            // Holds the failures from both the comparison pass and the write pass.
            importResult.ConversionErrors = convErrors.Values.ToList();
            m_elapsedMilliseconds = stopWatch.ElapsedMilliseconds;
            return importResult;
        }
    }
}

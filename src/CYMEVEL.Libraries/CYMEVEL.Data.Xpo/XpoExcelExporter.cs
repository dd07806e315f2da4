/*
 * Writes database tables to an Excel workbook with ClosedXML. Export first resolves every
 * requested table name to an XPO class, so an unknown name fails before any sheet is built. It
 * then reads each class through a UnitOfWork on the connection's data layer into its own
 * worksheet, named after the class's table. Each sheet has an optional header row followed by one
 * row per object, holding its persistent property values. The workbook is saved once at the end,
 * and ElapsedMilliseconds holds the duration of the last export that finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ClosedXML.Excel;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using CYMEVEL.Data.Common;

namespace CYMEVEL.Data.Xpo
{
    public class XpoExcelExporter
    {
        XpoThreadSafeConnection m_connection;
        long m_elapsedMilliseconds;

        public XpoExcelExporter(XpoThreadSafeConnection connection)
        {
            m_connection = connection;
        }
        public XpoThreadSafeConnection Connection
        {
            get
            {
                return m_connection;
            }
        }
        public long ElapsedMilliseconds
        {
            get
            {
                return m_elapsedMilliseconds;
            }
        }
        public void Export(ExportSettings settings)
        {

            Stopwatch stopWatch = new Stopwatch();
            if (String.IsNullOrEmpty(settings.FileName))
                throw new ArgumentException("Export file name has to be specified");
            stopWatch.Start();
            List<XPClassInfo> classInfos = new List<XPClassInfo>();

            foreach (string name in settings.TableNames)
            {
                var cInfo = m_connection.GetClassInfoForTable(name);
                if (cInfo == null)
                    throw new Exception("Unknown table name " + name + " in XPO class dictionary");
                classInfos.Add(cInfo);
            }

            using (UnitOfWork uow = new UnitOfWork(m_connection.Session.DataLayer))
            {
                using (IXLWorkbook wb = new XLWorkbook())
                {
                    for (int i = 0; i < classInfos.Count; i++)
                    {
                        XPClassInfo classInfo = classInfos[i];
                        IXLWorksheet ws = wb.Worksheets.Add(classInfo.TableName);
                        // Criteria are matched to TableNames by position, and a missing or empty
                        // entry exports all rows. For example, TableNames [A, B] with Criteria
                        // ["Qty > 0"] filter A and export B in full.
                        var criteria = (settings.Criteria != null && settings.Criteria.Length > i) ? settings.Criteria[i] : null;
                        XPCollection xpCol = null;
                        if (!String.IsNullOrEmpty(criteria))
                        {
                            xpCol = new XPCollection(uow, classInfo, CriteriaOperator.Parse(criteria));
                        }
                        else
                        {
                            xpCol = new XPCollection(uow, classInfo);
                        }
                        // Headers and values come from the same array, so columns line up; the
                        // order is that of PersistentProperties.
                        XPMemberInfo[] props = classInfo.PersistentProperties.OfType<DevExpress.Xpo.Metadata.XPMemberInfo>().ToArray();
                        // ClosedXML cells are 1-based; with NoHeaders the data starts on row 1.
                        var row = 1; var col = 1;
                        if (!settings.NoHeaders)
                        {
                            for (int j = 0; j < props.Length; j++)
                            {
                                var cCell = ws.Cell(row, col++);
                                // The header uses DisplayName and falls back to the member name
                                // when it is empty.
                                if (!String.IsNullOrEmpty(props[j].DisplayName))
                                    cCell.Value = props[j].DisplayName;
                                else
                                    cCell.Value = props[j].Name;
                            }
                            row++;
                        }

                        foreach (XPBaseObject obj in xpCol)
                        {
                            col = 1;
                            for (int j = 0; j < props.Length; j++)
                            {
                                var propValue = obj.GetMemberValue(props[j].Name);
                                var cCell = ws.Cell(row, col++);
                                cCell.Value = propValue;
                            }
                            row++;
                        }
                    }
                    // The file is written only after every sheet is filled, so an exception midway
                    // writes no file.
                    wb.SaveAs(settings.FileName);
                }
            }
            // This line is reached only when the export succeeds; an exception leaves the previous
            // elapsed time in place.
            stopWatch.Stop();

            m_elapsedMilliseconds = stopWatch.ElapsedMilliseconds;
        }
    }
}

/*
 * Backs the ST_ORDER_BILL pages and holds the two steps that move apply-bill lines through order
 * bills. CreateOrderBill shares out current stock per part among the pending apply-bill lines. It
 * groups the granted quantities into one new order bill per fitting position, logs printed and
 * short quantities, and moves the part totals from stock to temp. ConfirmFafang marks one such
 * bill as issued and logs the issued quantities. It hands any shortfall back to the apply lines,
 * reverses the temp move and books the stock out, and archives a bill whose lines are all done.
 * Each step fills DataSet tables, sets their commands and saves them with the stock changes in one
 * transaction.
 */
#region

using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Elderel.Library2.Utility;
using Elderel.Model2.Stock2;

#endregion

namespace Elderel.AlviZo.Data
{
    [DataSet("OrderBillInHead", Description = "待处理发放单", Author = "dev", CreateDate = "2004-08-16")]
    public class OrderBillInHeadDataSet : XmlDataSet
    {
        #region 内部信息

        /// <summary>
        /// Sort columns, chosen by GetOrderFieldName.
        /// </summary>
        private readonly string[] fFieldNames = {"AB_ID", "AB_ORDER_ID", "AB_RECEIVE_SHOP", "AB_BGY", "AB_CREATE_DATE"};

        /// <summary>
        /// Indexed by the integer value of PageStyle, so slots 2, 4 and 5 name stylesheets and the
        /// rest are empty.
        /// </summary>
        private readonly string[] IeXslFiles =
            {
                "",
                "",
                "ApplySpares/OrderBillInHeadUpdate.xslt",
                "",
                "ApplySpares/OrderBillInHeadDetail.xslt",
                "ApplySpares/OrderBillInHeadList.xslt"
            };

        /// <summary>
        /// Static, so it is shared by every instance in the process. TakeCreatingFlag sets it and
        /// CreateOrderBill's finally clears it.
        /// </summary>
        public static bool fIsCreating;

        /// <summary>
        /// Held while fIsCreating is tested and set, so that no two requests both find it clear.
        /// </summary>
        private static readonly object fCreatingLock = new object();

        /// <summary>
        /// Sets fIsCreating, or shows the busy error page and leaves the flag to its holder when it
        /// is already set; the caller clears it in a finally.
        /// </summary>
        internal static void TakeCreatingFlag()
        {
            lock (fCreatingLock)
            {
                if (fIsCreating)
                {
                    ErrorPageException ex = new ErrorPageException();
                    ex.ErrorTitle = "并发操作";
                    ex.ErrorBody = "已经有人在打印，请稍等。";
                    throw ex;
                }
                fIsCreating = true;
            }
        }

        /// <summary>
        /// The main table is ST_ORDER_BILL keyed by AB_ID, and the detail rules below check the
        /// quantity edited on the update page.
        /// </summary>
        public OrderBillInHeadDataSet()
        {
            TableName = "ST_ORDER_BILL";
            KeyFields = "AB_ID";
            Fields = "*";
            TableInfo.ResolveDataSet = this;

            // Lookups of kind "UR" for the user columns on the header.
            MidSearchFields.Add(TableName, "AB_FAFANG_ID", "发放人", "UR");
            MidSearchFields.Add(TableName, "AB_CREATE_ID", "创建人", "UR");

            // ABD_NUM on detail lines must be present and lie between 0 and Int32.MaxValue.
            Constraints.Add(
                new NotEmptyConstraint("ST_ORDER_BILL_DETAIL", "ABD_NUM", "发放数量")
                );
            Constraints.Add(
                new IntRangeConstraint("ST_ORDER_BILL_DETAIL", "ABD_NUM", "发放数量", 0, Int32.MaxValue)
                );
        }

        #endregion

        #region 数据控制

        protected override void AddCodeTable(StringCollection codeTables)
        {
            base.AddCodeTable(codeTables);
            // Adds the code table CD_FITTINGS_POSITION on top of those the base class adds.
            codeTables.Add("CD_FITTINGS_POSITION");
        }

        protected override void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber,
                                               int pageSize, bool isPost)
        {
            // The list shows only bills still in status '打印', which is the status CreateOrderBill
            // gives new bills. ConfirmFafang moves a bill out of this status. The condition is
            // merged with any condition the caller passed.
            sqlCon = StringUtil.GetSqlCon(sqlCon, "AB_STATUS='打印'");
            base.FillListTables(viewInfo, sqlCon, order, pageNumber, pageSize, isPost);
        }

        protected override void FillUpdateTables(object key, PageStyle style)
        {
            // The right is checked only for the update style, so other styles load without it.
            if (style == PageStyle.Update)
                FunctionRight.CheckSubFunction("02", "187");
            TableInfo.SetKeyValueAndFill(DbConnection, key, this);
            // The detail lines are loaded with the part view matched on both id and name. The
            // organization join supplies the ordering by parent organization, then receiving
            // company, then part. The key goes in through QuoteSql.
            BrowseInfo.ChangeSql(
                string.Format(
                    "SELECT ST_ORDER_BILL_DETAIL.*, V_FITTINGS.* " +
                    "FROM ST_ORDER_BILL_DETAIL " +
                    "LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME " +
                    "LEFT OUTER JOIN SYS_ORGANIZATION ON ORG_ID = ABD_RECEIVE_COM " +
                    "WHERE ABD_AB_ID = '{0}' " +
                    "ORDER BY ORG_PARENT_ID,ABD_RECEIVE_COM,ABD_INVOICE_NO", QuoteSql(key))
                , "ST_ORDER_BILL_DETAIL"
                , DbConnection
                , this
                );
            // This lookup is registered after the detail table exists, and FillDataSet resolves it
            // together with the constructor's lookups.
            MidSearchFields.Add("ST_ORDER_BILL_DETAIL", "ABD_RECEIVE_COM", "", "OG");
            MidSearchFields.FillDataSet(this);
        }

        /// <summary>
        /// Handles the posted update. After the base fills the header, it reloads that bill's
        /// detail lines by the first header row's AB_ID, so the header table must hold a row. It
        /// adds them with update commands, so they are saved with the header and pass through
        /// OnUpdating.
        /// </summary>
        protected override void FillUpdateTables(DataSet updateData)
        {
            FunctionRight.CheckSubFunction("02", "187");
            base.FillUpdateTables(updateData);
            SQLTableInfo tableInfo = new SQLTableInfo("*", "ABD_ID", "ST_ORDER_BILL_DETAIL", this);
            tableInfo.FillData(this, DbConnection, string.Format(" where ABD_AB_ID = '{0}'",
                                                                 QuoteSql(Tables[TableName].Rows[0]["AB_ID"].ToString())));
            tableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            TableInfoCollection.Add(tableInfo);
        }

        protected override void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode)
        {
            // Only the detail table is switched to Predefined; other tables keep the mode passed
            // in.
            if (info.TableName == "ST_ORDER_BILL_DETAIL") mode = UpdateMode.Predefined;
        }

        /// <summary>
        /// Each saved detail line resets its remaining quantity to the edited ABD_NUM and
        /// recomputes its amount. For example, ABD_NUM 3 at ABD_PRICE 12.5 gives ABD_SUM 37.5. Both
        /// values must parse as numbers or double.Parse throws.
        /// </summary>
        protected override void OnUpdating(UpdatingEventArgs e)
        {
            if (e.TableName == "ST_ORDER_BILL_DETAIL")
            {
                e.Row["ABD_LEAVE_NUM"] = e.Row["ABD_NUM"];
                e.Row["ABD_SUM"] = double.Parse(e.Row["ABD_NUM"].ToString())*double.Parse(e.Row["ABD_PRICE"].ToString());
            }
        }

        #endregion

        #region 功能函数

        /// <summary>
        /// Doubles single quotes so the value fits inside a quoted SQL literal, e.g. O'B becomes
        /// O''B. Null gives an empty string.
        /// </summary>
        private static string QuoteSql(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        public override string GetOrderFieldName(int index)
        {
            // Index 0 and any index out of range fall back to AB_ID. For example, 3 gives AB_BGY
            // and 7 gives AB_ID.
            if (index < 1 || index >= fFieldNames.Length) return fFieldNames[0];
            return fFieldNames[index];
        }

        public override string GetXslFile(PageStyle style, bool isIe)
        {
            // isIe is ignored. A style whose value is outside 0 to 5 throws
            // IndexOutOfRangeException.
            return IeXslFiles[(int) style];
        }

        public void CreateOrderBill()
        {
            // The right is checked before the flag is taken, so a refused user leaves the flag as
            // it was.
            FunctionRight.CheckSubFunction("06", "187");
            TakeCreatingFlag();
            try
            {
                // These cover the apply headers, apply lines, new order-bill lines and the
                // apply-line log, next to the main TableInfo for order-bill headers.
                SQLTableInfo tableInfoAB = new SQLTableInfo("*", "AB_ID", "ST_APPLY_BILL", this);
                SQLTableInfo tableInfoABD = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL", this);
                SQLTableInfo tableInfoOBD = new SQLTableInfo("*", "ABD_ID", "ST_ORDER_BILL_DETAIL", this);
                SQLTableInfo tableInfoAbdLog = new SQLTableInfo("*", "LOG_ID", "ST_APPLY_DETAIL_LOG", this);
                // Candidate apply bills have status '在总部' or '缺件'. Their lines come sorted by
                // position, part, ABD_RP_ID descending and quantity. When stock runs short, that
                // order decides which lines are served first.
                tableInfoAB.ChangeSql("SELECT * FROM ST_APPLY_BILL WHERE AB_STATUS = '在总部' OR AB_STATUS = '缺件'",
                                      "ST_APPLY_BILL", DbConnection, this);
                tableInfoABD.ChangeSql(
                    "SELECT ST_APPLY_BILL_DETAIL.*,SYS_FITTINGS.FT_POSITION " +
                    "FROM ST_APPLY_BILL_DETAIL LEFT OUTER JOIN SYS_FITTINGS ON ABD_INVOICE_NO = FT_ID " +
                    "WHERE ABD_AB_ID IN (SELECT AB_ID FROM ST_APPLY_BILL" +
                    " WHERE AB_STATUS = '在总部' " +
                    " OR AB_STATUS = '缺件') " +
                    "ORDER BY FT_POSITION,ABD_INVOICE_NO,ABD_RP_ID DESC,ABD_NUM", "ST_APPLY_BILL_DETAIL", DbConnection,
                    this);
                // With no pending lines nothing is written, and the outer finally still clears the
                // flag.
                if (Tables[tableInfoABD.TableName].Rows.Count == 0)
                {
                    return;
                }
                // These where clauses match no rows, so the tables are filled with their columns
                // only and are ready for new rows.
                tableInfoAbdLog.FillData(this, DbConnection, "where 0=1");
                TableInfo.FillData(this, DbConnection, "where 0=1");
                // Keying the new headers on AB_BGY lets Rows.Find below reuse one order bill per
                // fitting position. Keying apply headers on AB_ID serves the Find for each line.
                Tables[TableName].PrimaryKey = new DataColumn[] {Tables[TableName].Columns["AB_BGY"]};
                Tables[tableInfoAB.TableName].PrimaryKey = new DataColumn[] {Tables[tableInfoAB.TableName].Columns["AB_ID"]};
                tableInfoOBD.FillData(this, DbConnection, "where 0=1");
                // Caches each part's available stock so it is fetched once per part. Each granted
                // line then lowers the cached amount, and later lines of the same part see only
                // what remains.
                Hashtable hash = new Hashtable();
                foreach (DataRow rowABD in Tables[tableInfoABD.TableName].Rows)
                {
                    // ABD_NUM4 holds the quantity still open on an apply line, and lines showing
                    // "0" are skipped.
                    if (rowABD["ABD_NUM4"].ToString() == "0") continue;
					if(!hash.Contains(rowABD["ABD_INVOICE_NO"].ToString()))
						hash.Add(rowABD["ABD_INVOICE_NO"].ToString(),StockUtil.GetInvoiceNum("1",rowABD["ABD_INVOICE_NO"].ToString(),"ST_STOCK_TRACK_HEAD","ST_TEMP_TRACK_HEAD",DbConnection));
                    // The cast requires the cached value to be a boxed double.
                    double stockNum = (double) hash[rowABD["ABD_INVOICE_NO"].ToString()];
                    // With no stock left, the whole open quantity is logged as short and the line
                    // gets no order-bill line.
                    if (stockNum == 0)
                    {
                        DataRow rowLog = Tables[tableInfoAbdLog.TableName].NewRow();
                        rowLog.BeginEdit();
                        rowLog["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
                        rowLog["LOG_ABD_ID"] = rowABD["ABD_ID"];
                        rowLog["LOG_OPR"] = "缺件";
                        rowLog["LOG_NUM"] = rowABD["ABD_NUM4"];
                        rowLog["LOG_CREATE_ID"] = Info.UserID;
                        rowLog["LOG_CREATE_DATE"] = DateTime.Now;
                        rowLog.EndEdit();
                        Tables[tableInfoAbdLog.TableName].Rows.Add(rowLog);
                    }
                    else
                    {
                        DataRow abRow = Tables[tableInfoAB.TableName].Rows.Find(rowABD["ABD_AB_ID"].ToString());
                        double applyNum = double.Parse(rowABD["ABD_NUM4"].ToString());
                        // The grant is the smaller of open quantity and stock. With 5 open and 3
                        // in stock, 3 is granted, 2 is logged short, the cache drops to 0 and
                        // ABD_NUM4 becomes 2. With 2 open and 3 in stock, 2 is granted and the
                        // cache keeps 1.
                        double realNum = applyNum - stockNum > 0 ? stockNum : applyNum;
                        if(applyNum > stockNum)
                        {
                            DataRow rowLog = Tables[tableInfoAbdLog.TableName].NewRow();
                            rowLog.BeginEdit();
                            rowLog["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
                            rowLog["LOG_ABD_ID"] = rowABD["ABD_ID"];
                            rowLog["LOG_OPR"] = "缺件";
                            rowLog["LOG_NUM"] = applyNum - stockNum;
                            rowLog["LOG_CREATE_ID"] = Info.UserID;
                            rowLog["LOG_CREATE_DATE"] = DateTime.Now;
                            rowLog.EndEdit();
                            Tables[tableInfoAbdLog.TableName].Rows.Add(rowLog);
                        }
                        hash[rowABD["ABD_INVOICE_NO"]] = stockNum - realNum;
                        rowABD["ABD_NUM4"] = applyNum - realNum;
                        rowABD["ABD_NUM2"] = rowABD["ABD_NUM4"];
                        // ABD_NUM2 mirrors the new open quantity, and ABD_NUM3 adds up everything
                        // granted so far, with an empty value read as 0.
                        rowABD["ABD_NUM3"] = (rowABD["ABD_NUM3"].ToString() == "" ? 0 : double.Parse(rowABD["ABD_NUM3"].ToString())) + realNum;
                        // FT_POSITION comes from a left join, so a part with no position or no
                        // fitting record gives an empty key, kept as the slip's AB_BGY, and all
                        // such lines share one slip.
                        DataRow rowOB = Tables[TableName].Rows.Find(rowABD["FT_POSITION"].ToString());
                        if (rowOB == null)
                        {
                            // A new bill gets its own id and an order number built from it. It
                            // gets send shop 1 and status '打印', which the list filter in
                            // FillListTables shows.
                            rowOB = Tables[TableName].NewRow();
                            rowOB.BeginEdit();
                            rowOB["AB_ID"] = UniIdProc.Execute(DbConnection, "ST_ORDER_BILL");
                            rowOB["AB_ORDER_ID"] = BillUtil.GetYearShopOrderID("FF", "ZGS", rowOB["AB_ID"].ToString());
                            rowOB["AB_SEND_SHOP"] = 1;
                            rowOB["AB_CREATE_DATE"] = DateTime.Now;
                            rowOB["AB_CREATE_ID"] = Info.UserID;
                            rowOB["AB_STATUS"] = "打印";
                            rowOB["AB_BGY"] = rowABD["FT_POSITION"].ToString();
                            rowOB.EndEdit();
                            Tables[TableName].Rows.Add(rowOB);
                        }

                        // The order-bill line points to its bill through ABD_AB_ID and to the
                        // apply line through ABD_APPLY_ID. It takes the receiving company from the
                        // apply header. Printed, confirmed and remaining quantities all start at
                        // the grant, and ABD_STOCK_NUM records the stock seen before this grant.
                        DataRow rowOBD = Tables[tableInfoOBD.TableName].NewRow();
                        rowOBD.BeginEdit();
                        rowOBD["ABD_ID"] = UniIdProc.Execute(DbConnection, "ST_ORDER_BILL_DETAIL");
                        rowOBD["ABD_AB_ID"] = rowOB["AB_ID"];
                        rowOBD["ABD_APPLY_ID"] = rowABD["ABD_ID"];
                        rowOBD["ABD_RECEIVE_COM"] = abRow["AB_RECEIVE_SHOP"];
                        rowOBD["ABD_INVOICE_NO"] = rowABD["ABD_INVOICE_NO"];
                        rowOBD["ABD_INVOICE_NAME"] = rowABD["ABD_INVOICE_NAME"];
                        rowOBD["ABD_PRICE"] = rowABD["ABD_PRICE"];
                        rowOBD["ABD_PRINT_NUM"] = realNum;
                        rowOBD["ABD_NUM"] = realNum;
                        rowOBD["ABD_BAR_CODE1"] = rowABD["ABD_BAR_CODE1"];
                        rowOBD["ABD_BAR_CODE2"] = rowABD["ABD_BAR_CODE2"];
                        rowOBD["ABD_LEAVE_NUM"] = rowOBD["ABD_NUM"];
                        rowOBD["ABD_SEND_NUM"] = 0;
                        rowOBD["ABD_STOCK_NUM"] = stockNum;
                        rowOBD["ABD_NOTE"] = rowABD["ABD_NOTE"];
                        rowOBD["ABD_RP_ID"] = rowABD["ABD_RP_ID"];
                        // An unparsable price or quantity, e.g. an empty price, leaves the amount
                        // at 0 instead of failing the run.
                        try
                        {
                            rowOBD["ABD_SUM"] = double.Parse(rowOBD["ABD_PRICE"].ToString())*double.Parse(rowOBD["ABD_NUM"].ToString());
                        }
                        catch
                        {
                            rowOBD["ABD_SUM"] = 0;
                        }
                        rowOBD.EndEdit();
                        Tables[tableInfoOBD.TableName].Rows.Add(rowOBD);
                        // Each granted line is also logged as '打印' with the granted quantity.
                        DataRow rowLog2 = Tables[tableInfoAbdLog.TableName].NewRow();
                        rowLog2.BeginEdit();
                        rowLog2["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
                        rowLog2["LOG_ABD_ID"] = rowABD["ABD_ID"];
                        rowLog2["LOG_OPR"] = "打印";
                        rowLog2["LOG_NUM"] = realNum;
                        rowLog2["LOG_CREATE_ID"] = Info.UserID;
                        rowLog2["LOG_CREATE_DATE"] = DateTime.Now;
                        rowLog2.EndEdit();
                        Tables[tableInfoAbdLog.TableName].Rows.Add(rowLog2);
                    }
                }



                // An apply bill whose lines all have ABD_NUM4 "0" becomes '已发放', and any other
                // becomes '缺件', which keeps it a candidate for the next run. A bill with no lines
                // counts as finished.
                foreach (DataRow rowAB in Tables[tableInfoAB.TableName].Rows)
                {
                    bool finished = true;
                    DataRow[] rows = Tables[tableInfoABD.TableName].Select(string.Format("ABD_AB_ID='{0}'", rowAB["AB_ID"].ToString()));
                    foreach (DataRow rowABD in rows)
                    {
                        if (rowABD["ABD_NUM4"].ToString() != "0")
                        {
                            finished = false;
                            break;
                        }
                    }
                    if (finished) rowAB["AB_STATUS"] = "已发放";
                    else rowAB["AB_STATUS"] = "缺件";
                }
                // FT_POSITION came from the SYS_FITTINGS join, and it is removed before update
                // commands are built for this table.
                Tables[tableInfoABD.TableName].Columns.Remove("FT_POSITION");
                // Totals the granted quantity per part across all new lines. Two lines of one part
                // with 3 and 2 give 5. The first line adds ABD_PRINT_NUM and later ones ABD_NUM,
                // which are equal at this point.
                DataTable tableStock = new DataTable("ST_ORDER_DETAIL");
                tableStock.Columns.Add("ABD_INVOICE_NO", typeof (string));
                tableStock.Columns.Add("ABD_NUM", typeof (double));
                tableStock.Columns.Add("ABD_BAR_CODE1", typeof(string));
                tableStock.Columns.Add("ABD_BAR_CODE2", typeof(string));
                tableStock.PrimaryKey = new DataColumn[] {tableStock.Columns["ABD_INVOICE_NO"]};
                foreach (DataRow rowOBD in Tables[tableInfoOBD.TableName].Rows)
                {
                    DataRow rowStock = tableStock.Rows.Find(rowOBD["ABD_INVOICE_NO"].ToString());
                    if (rowStock == null)
                    {
                        rowStock = tableStock.NewRow();
                        rowStock.BeginEdit();
                        rowStock["ABD_INVOICE_NO"] = rowOBD["ABD_INVOICE_NO"];
                        rowStock["ABD_NUM"] = rowOBD["ABD_PRINT_NUM"];
                        rowStock.EndEdit();
                        tableStock.Rows.Add(rowStock);
                    }
                    else
                        rowStock["ABD_NUM"] = double.Parse(rowStock["ABD_NUM"].ToString()) +
                                              double.Parse(rowOBD["ABD_NUM"].ToString());
                }
                // New headers, lines and logs are inserted, while apply headers and lines are
                // updated. The four added infos are saved by the single collection Update below.
                TableInfo.SetCommands(AdapterCommand.SelectInsert, DbConnection);
                tableInfoOBD.SetCommands(AdapterCommand.SelectInsert, DbConnection);
                tableInfoAB.SetCommands(AdapterCommand.Update, DbConnection);
                tableInfoABD.SetCommands(AdapterCommand.Update, DbConnection);
                tableInfoAbdLog.SetCommands(AdapterCommand.SelectInsert, DbConnection);
                TableInfoCollection.Add(tableInfoOBD);
                TableInfoCollection.Add(tableInfoAB);
                TableInfoCollection.Add(tableInfoABD);
                TableInfoCollection.Add(tableInfoAbdLog);
                // Stock2Temp's table infos are saved before the DataSet's own tables, and both
                // commit together. Any exception rolls all of it back and is rethrown, and the
                // connection is closed either way.
                DbConnection.Open();
                IDbTransaction trans = DbConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                try
                {
                    Elderel.Model2.Stock2.Stock st = new Elderel.Model2.Stock2.Stock(this, "ST_STOCK_BILL_HEAD", "ST_STOCK_DETAIL_HEAD", "ST_STOCK_TRACK_HEAD", "ST_TEMP_TRACK_HEAD");
                    SQLTableInfoCollection tableInfosOut = st.Stock2Temp(tableStock, "ABD_NUM", "1", trans);
                    tableInfosOut.SetTransaction(trans);
                    tableInfosOut.Update(this);
                    TableInfoCollection.SetTransaction(trans);
                    TableInfoCollection.Update(this);
                    trans.Commit();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    throw e;
                }
                finally
                {
                    DbConnection.Close();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on every path after the flag was taken, including the early return and any
                // exception.
                fIsCreating = false;
            }
        }

        public void ConfirmFafang(string id)
        {
            // Confirms order bill id. The work is applied to its header and lines, the apply lines
            // and apply bills involved, the log and stock, in one transaction.
            FunctionRight.CheckSubFunction("02", "187");
            SQLTableInfo tableAb = new SQLTableInfo("*", "AB_ID", "ST_APPLY_BILL", this);
            SQLTableInfo tableAbd = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL", this);
            SQLTableInfo tableObd = new SQLTableInfo("*", "ABD_ID", "ST_ORDER_BILL_DETAIL", this);
            SQLTableInfo tableAbdLog = new SQLTableInfo("*", "LOG_ID", "ST_APPLY_DETAIL_LOG", this);

            // Apply and log tables start empty with columns only. The header is loaded by id and
            // the bill's lines by ABD_AB_ID, and apply headers are keyed on AB_ID for the Find
            // further down.
            tableAb.FillData(this, DbConnection, "where 0=1");
            tableAbd.FillData(this, DbConnection, "where 0=1");
            tableAbdLog.FillData(this, DbConnection, "where 0=1");
            TableInfo.SetKeyValueAndFill(DbConnection, id, this);
            Tables[tableAb.TableName].PrimaryKey = new DataColumn[] {Tables[tableAb.TableName].Columns["AB_ID"]};
            tableObd.FillData(this, DbConnection, string.Format("where ABD_AB_ID='{0}'", QuoteSql(id)));
            // Rows[0] requires the id to match a header. A bill already '已发放' is refused, so a
            // second confirm cannot log or move stock twice.
            if (Tables[TableName].Rows[0]["AB_STATUS"].ToString() == "已发放")
            {
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "重复操作";
                ex.ErrorBody = "单据已经发放。";
                throw ex;
            }
            // Marks the bill issued and records who confirmed it and when.
            Tables[TableName].Rows[0]["AB_STATUS"] = "已发放";
            Tables[TableName].Rows[0]["AB_FAFANG_ID"] = Info.UserID;
            Tables[TableName].Rows[0]["AB_FAFANG_DATE"] = DateTime.Now;
            foreach (DataRow rowObd in Tables[tableObd.TableName].Rows)
            {
                // Every line with a non-zero confirmed quantity is logged as '发放'.
                if (rowObd["ABD_NUM"].ToString() != "0")
                {
                    DataRow rowLog = Tables[tableAbdLog.TableName].NewRow();
                    rowLog.BeginEdit();
                    rowLog["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
                    rowLog["LOG_ABD_ID"] = rowObd["ABD_APPLY_ID"];
                    rowLog["LOG_OPR"] = "发放";
                    rowLog["LOG_NUM"] = rowObd["ABD_NUM"];
                    rowLog["LOG_CREATE_ID"] = Info.UserID;
                    rowLog["LOG_CREATE_DATE"] = DateTime.Now;
                    rowLog.EndEdit();
                    Tables[tableAbdLog.TableName].Rows.Add(rowLog);
                }
                // A confirmed quantity below the printed one counts as a shortfall. With 5 printed
                // and 3 confirmed, 2 is logged as '缺件'. The apply line's ABD_NUM4 grows by 2 and
                // ABD_NUM3 shrinks by 2. Its apply bill goes back to '缺件', so CreateOrderBill will
                // offer those 2 again.
                if (rowObd["ABD_PRINT_NUM"].ToString() != rowObd["ABD_NUM"].ToString())
                {
                    DataRow rowLog = Tables[tableAbdLog.TableName].NewRow();
                    rowLog.BeginEdit();
                    rowLog["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
                    rowLog["LOG_ABD_ID"] = rowObd["ABD_APPLY_ID"];
                    rowLog["LOG_OPR"] = "缺件";
                    rowLog["LOG_NUM"] = double.Parse(rowObd["ABD_PRINT_NUM"].ToString()) - double.Parse(rowObd["ABD_NUM"].ToString());
                    rowLog["LOG_CREATE_ID"] = Info.UserID;
                    rowLog["LOG_CREATE_DATE"] = DateTime.Now;
                    rowLog.EndEdit();
                    Tables[tableAbdLog.TableName].Rows.Add(rowLog);

                    // Each fill adds the apply line to the same table, and the code takes the last
                    // row as the line just loaded.
                    tableAbd.FillData(this, DbConnection, "where ABD_ID = " + rowObd["ABD_APPLY_ID"].ToString());
                    DataRow rowAbd = Tables[tableAbd.TableName].Rows[Tables[tableAbd.TableName].Rows.Count - 1];
                    rowAbd.BeginEdit();
                    rowAbd["ABD_NUM4"] = double.Parse(rowAbd["ABD_NUM4"].ToString()) + double.Parse(rowObd["ABD_PRINT_NUM"].ToString()) -
                                         double.Parse(rowObd["ABD_NUM"].ToString());
                    rowAbd["ABD_NUM3"] = (rowAbd["ABD_NUM3"].ToString() == "" ? 0 : double.Parse(rowAbd["ABD_NUM3"].ToString())) - (double.Parse(rowObd["ABD_PRINT_NUM"].ToString()) - double.Parse(rowObd["ABD_NUM"].ToString()));
                    rowAbd.EndEdit();
                    // An apply bill already loaded for an earlier line is reused, and otherwise it
                    // is loaded here, so each bill has one row to update.
                    DataRow rowBill = Tables[tableAb.TableName].Rows.Find(rowAbd["ABD_AB_ID"].ToString());
                    if (rowBill == null)
                        rowBill = tableAb.SetKeyValueAndFill(DbConnection, rowAbd["ABD_AB_ID"].ToString(), this);
                    rowBill.BeginEdit();
                    rowBill["AB_STATUS"] = "缺件";
                    rowBill.EndEdit();
                }
            }
            // Totals per part both the confirmed ABD_NUM and the printed ABD_PRINT_NUM, taking the
            // price from the part's first line.
            DataTable tableStock = new DataTable("ST_ORDER_DETAIL");
            tableStock.Columns.Add("ABD_INVOICE_NO", typeof (string));
            tableStock.Columns.Add("ABD_NUM", typeof (double));
            tableStock.Columns.Add("ABD_PRINT_NUM", typeof (double));
            tableStock.Columns.Add("ABD_PRICE", typeof (double));
            tableStock.Columns.Add("ABD_BAR_CODE1", typeof(string));
            tableStock.Columns.Add("ABD_BAR_CODE2", typeof(string));
            tableStock.PrimaryKey = new DataColumn[] {tableStock.Columns["ABD_INVOICE_NO"]};
            foreach (DataRow rowOBD in Tables[tableObd.TableName].Rows)
            {
                DataRow rowStock = tableStock.Rows.Find(rowOBD["ABD_INVOICE_NO"].ToString());
                if (rowStock == null)
                {
                    rowStock = tableStock.NewRow();
                    rowStock.BeginEdit();
                    rowStock["ABD_INVOICE_NO"] = rowOBD["ABD_INVOICE_NO"];
                    rowStock["ABD_PRICE"] = rowOBD["ABD_PRICE"];
                    rowStock["ABD_NUM"] = rowOBD["ABD_NUM"];
                    rowStock["ABD_PRINT_NUM"] = rowOBD["ABD_PRINT_NUM"];
                    rowStock.EndEdit();
                    tableStock.Rows.Add(rowStock);
                }
                else
                {
                    rowStock["ABD_NUM"] = double.Parse(rowStock["ABD_NUM"].ToString()) +
                                          double.Parse(rowOBD["ABD_NUM"].ToString());
                    rowStock["ABD_PRINT_NUM"] = double.Parse(rowStock["ABD_PRINT_NUM"].ToString()) +
                                          double.Parse(rowOBD["ABD_PRINT_NUM"].ToString());
                }
            }
            // Header, bill lines, apply bills and apply lines are updated, and new logs are
            // inserted.
            TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            tableObd.SetCommands(AdapterCommand.Update, DbConnection);
            tableAb.SetCommands(AdapterCommand.Update, DbConnection);
            tableAbd.SetCommands(AdapterCommand.Update, DbConnection);
            tableAbdLog.SetCommands(AdapterCommand.SelectInsert, DbConnection);

            TableInfoCollection.Add(tableObd);
            TableInfoCollection.Add(tableAb);
            TableInfoCollection.Add(tableAbd);
            TableInfoCollection.Add(tableAbdLog);
            DbConnection.Open();
            IDbTransaction trans = DbConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
            try
            {
                Elderel.Model2.Stock2.Stock st = new Elderel.Model2.Stock2.Stock(this, "ST_STOCK_BILL_HEAD", "ST_STOCK_DETAIL_HEAD", "ST_STOCK_TRACK_HEAD", "ST_TEMP_TRACK_HEAD");
                // Temp2Stock gets the printed totals, which are the amounts CreateOrderBill passed
                // to Stock2Temp. StockOut gets the confirmed totals and the header's AB_SEND_SHOP.
                // Both sets of changes are saved before the DataSet's own tables.
                SQLTableInfoCollection tableInfosIn = st.Temp2Stock(tableStock, "ABD_PRINT_NUM", "1", trans);
                SQLTableInfoCollection tableInfosOut = st.StockOut(Tables[TableName].Rows[0], "AB_SEND_SHOP", tableStock, "ABD_NUM", "01",trans);
                tableInfosIn.SetTransaction(trans);
                tableInfosOut.SetTransaction(trans);
                tableInfosIn.Update(this);
                tableInfosOut.Update(this);
                TableInfoCollection.SetTransaction(trans);
                TableInfoCollection.Update(this);
				// The bill counts as finished only when every line shows ABD_LEAVE_NUM "0".
				bool finished = true;
				foreach(DataRow abdRow in Tables["ST_ORDER_BILL_DETAIL"].Rows)
				{
					if(abdRow["ABD_LEAVE_NUM"].ToString() != "0")
					{
						finished = false;
						break;
					}
				}
				if(finished)
				{
					// The status is set before copying, so the history rows hold '结束'. The rows
					// are copied before they are deleted, and all of it sits in the same
					// transaction.
					DataSetUtil.ExecuteScalar(string.Format("UPDATE ST_ORDER_BILL SET AB_IS_FINISH=1,AB_FINISH_DATE=getdate(),AB_STATUS='结束' WHERE AB_ID='{0}'",Tables[TableName].Rows[0]["AB_ID"].ToString()),DbConnection,trans);
					DataSetUtil.ExecuteScalar(string.Format("INSERT INTO ST_ORDER_BILL_HISTORY SELECT * FROM ST_ORDER_BILL WHERE AB_ID = '{0}'",Tables[TableName].Rows[0]["AB_ID"].ToString()),DbConnection,trans);
					DataSetUtil.ExecuteScalar(string.Format("INSERT INTO ST_ORDER_BILL_DETAIL_HISTORY SELECT * FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = '{0}'",Tables[TableName].Rows[0]["AB_ID"].ToString()),DbConnection,trans);
					DataSetUtil.ExecuteScalar(string.Format("DELETE FROM ST_ORDER_BILL WHERE AB_ID = '{0}'",Tables[TableName].Rows[0]["AB_ID"].ToString()),DbConnection,trans);
					DataSetUtil.ExecuteScalar(string.Format("DELETE FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = '{0}'",Tables[TableName].Rows[0]["AB_ID"].ToString()),DbConnection,trans);
				}
                // The commit covers the stock movements, the table saves and any archiving, and a
                // failure anywhere rolls all of them back.
                trans.Commit();
            }
            catch (Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                DbConnection.Close();
            }
        }

        #endregion
    }
}

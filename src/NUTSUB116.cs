/*
 * Writes a fixed list of data-type codes and their names into two tables through an ODBC data
 * source. Each entry is an upsert: a query by code decides whether an update or an insert runs,
 * and both write the same fixed values to the remaining columns. All writes share one transaction,
 * which is committed after both lists finish or rolled back on an exception. Main refuses to run
 * alongside another process of the same name, then turns any error text into a timestamped log
 * file and exit code 1, deleting the log and returning 0 on success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Data.OleDb;
using System.Data.Odbc;

namespace NUTSUB116
{
    class NUTSUB116
    {
        /// <summary>
        /// The log sits next to the executable rather than in the working directory. It is deleted
        /// on success and overwritten on failure, so it holds at most the latest run's error.
        /// </summary>
        static readonly String ERR_LOG_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NUTSUB116.log");

        /// <summary>
        /// The (int) casts in Main turn these into exit codes: OK is 0 and ERROR is 1.
        /// </summary>
        public enum Result {
            OK,
            ERROR
        }

        /// <summary>
        /// One instance supplies both the code and the name parameters of an update or insert
        /// through SetParamToCmd.
        /// </summary>
        public struct ServiceSBT //データ種別構造体
        {
            public string strDataSbt;							//データ種別
            public string strDataSbtNm;							//データ種別名
            //Constructor
            public ServiceSBT(String DataSbt, String DataSbtNm)
            {
                strDataSbt = DataSbt;
                strDataSbtNm = DataSbtNm;
            }
        }

        static int Main()
        {
            // 二重起動の防止
            int procCnt = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
            // The lookup by name also counts this process, so a count of 1 means it runs alone. A
            // count of 2 means another copy is running, and this one exits with 1 without touching
            // the database or the log.
            if (procCnt - 1 > 0)
            {
                return (int)Result.ERROR;
            }

            // An empty string means success; every later branch tests for emptiness.
            string errMessage = string.Empty;

            try
            {
                // メイン処理
                errMessage = DBSetup();
            }
            catch (Exception e)
            {
                errMessage = e.Message;
            }

            // Log handling has its own try, so a failure to delete or write the file cannot change
            // the exit code, which depends only on errMessage.
            try
            {
                if (string.IsNullOrEmpty(errMessage))
                {
                    // 正常終了の場合はログファイルを削除する
                    File.Delete(ERR_LOG_FILE);
                }
                else
                {
                    // 異常終了の場合はログファイルを作成する

                    // 日付時刻を付加する
                    using (StreamWriter sw = new StreamWriter(ERR_LOG_FILE))
                    {
                        // StreamWriter on a path truncates any existing file, so the file holds
                        // just this run's timestamp, a space and the message.
                        sw.Write(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss "));
                        sw.Write(errMessage);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
                // 起動時間短縮のため、ログファイルの削除および作成のエラーは無視する
            }

            // バッチの終了コード
            // 正常：0
            // 異常：1
            if (!string.IsNullOrEmpty(errMessage))
            {
                return (int)Result.ERROR;
            }
            else
            {
                return (int)Result.OK;
            }
        }

        /// <summary>
        /// Returns an empty string on success or the exception message on failure. Exceptions
        /// inside the transaction block are caught here, so Main's catch sees only those raised
        /// before it, such as while building the commands.
        /// </summary>
        static private string DBSetup()
        {
            string errMessage = string.Empty;

            string dsn = "DSN=N_DensoDB";

            // Entries here are upserted into N1030_DATASBTTBL; adding an entry is enough to have
            // it written on the next run.
            ServiceSBT[] strServiceSBT_Table =
            {
                new ServiceSBT( "71D", "主治医意見書作成料請求書情報（保険者）" )
            };
            // Entries here go to N2030_PRTDATASBTTBL through the same query, update or insert
            // pattern.
            ServiceSBT[] strServiceSBT_Table02 =
            {
                new ServiceSBT( "E24", "主治医意見書料エラー一覧表（保険者）" ),
                new ServiceSBT( "E25", "主治医意見書料請求書情報未登録エラーリスト（保険者）" )
            };

            // All six commands share this connection; leaving the using block disposes it even
            // when Close is never reached.
            using (OdbcConnection conn = new OdbcConnection())
            {
                conn.ConnectionString = dsn;

                OdbcTransaction trans = null;

                OdbcCommand cmdQueryN1030 = MakeCmdQueryN1030(conn);
                OdbcCommand cmdUpdateN1030 = MakeCmdUpdateN1030(conn);
                OdbcCommand cmdInsertN1030 = MakeCmdInsertN1030(conn);

                OdbcCommand cmdQueryN2030 = MakeCmdQueryN2030(conn);
                OdbcCommand cmdUpdateN2030 = MakeCmdUpdateN2030(conn);
                OdbcCommand cmdInsertN2030 = MakeCmdInsertN2030(conn);

                try
                {
                    conn.Open();

                    // One transaction spans both tables, so either every entry of both arrays is
                    // written or, after any exception, none are.
                    trans = conn.BeginTransaction();

                    // Each command must be enlisted in the open transaction before it executes;
                    // the N2030 commands are enlisted just before their loop.
                    cmdQueryN1030.Transaction = trans;
                    cmdUpdateN1030.Transaction = trans;
                    cmdInsertN1030.Transaction = trans;

                    /* データ種別テーブル（通常） */
                    foreach (ServiceSBT sbt in strServiceSBT_Table)
                    {
                        // Only row existence matters. HasRows is read and the reader closed before
                        // the write, so the update or insert never runs while this reader is open.
                        cmdQueryN1030.Parameters["DATASBT"].Value = sbt.strDataSbt;
                        OdbcDataReader dr = cmdQueryN1030.ExecuteReader();
                        bool hasRows = dr.HasRows;
                        dr.Close();

                        // For example, if a row for "71D" exists, its name and fixed columns are
                        // overwritten; if not, a new row gets the same values.
                        if (hasRows)
                        {
                            SetParamToCmd(cmdUpdateN1030, sbt);
                            cmdUpdateN1030.ExecuteNonQuery();
                        }
                        else
                        {
                            SetParamToCmd(cmdInsertN1030, sbt);
                            cmdInsertN1030.ExecuteNonQuery();
                        }
                    }

                    cmdQueryN2030.Transaction = trans;
                    cmdUpdateN2030.Transaction = trans;
                    cmdInsertN2030.Transaction = trans;

                    /* データ種別テーブル（印刷用紙ID別管理） */
                    foreach (ServiceSBT sbt in strServiceSBT_Table02)
                    {
                        cmdQueryN2030.Parameters["DATASBT"].Value = sbt.strDataSbt;
                        OdbcDataReader dr = cmdQueryN2030.ExecuteReader();
                        bool hasRows = dr.HasRows;
                        dr.Close();

                        if (hasRows)
                        {
                            SetParamToCmd(cmdUpdateN2030, sbt);
                            cmdUpdateN2030.ExecuteNonQuery();
                        }
                        else
                        {
                            SetParamToCmd(cmdInsertN2030, sbt);
                            cmdInsertN2030.ExecuteNonQuery();
                        }
                    }

                    // Reached only after both loops finish; an exception in either loop skips the
                    // commit.
                    trans.Commit();

                    conn.Close();
                }
                catch (Exception ex)
                {
                    // A failure of the rollback or close is swallowed, so this first message is
                    // the one returned and logged.
                    errMessage = ex.Message;

                    try
                    {
                        trans.Rollback();
                        conn.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return errMessage;
        }

        /// <summary>
        /// Parameters are set by name, so this works for both the update and the insert even though
        /// they bind code and name in opposite positional order.
        /// </summary>
        static private void SetParamToCmd(OdbcCommand cmd, ServiceSBT sbt)
        {
            cmd.Parameters["DATASBT"].Value = sbt.strDataSbt;
            cmd.Parameters["DATASBTNM"].Value = sbt.strDataSbtNm;
        }

        static private OdbcCommand MakeCmdQueryN1030(OdbcConnection odbcConn)
        {
            OdbcCommand cmd = new OdbcCommand(
                " SELECT " +
                "   * " +
                " FROM N1030_DATASBTTBL " +
                " WHERE " +
                "       N1030_DATASBT = ?"
                , odbcConn);

            // ODBC placeholders are positional; the single ? binds to this parameter.
            cmd.Parameters.Add("DATASBT", OdbcType.Text);

            return cmd;
        }

        static private OdbcCommand MakeCmdUpdateN1030(OdbcConnection odbcConn)
        {
            // The update and the insert write identical constants to every column except code and
            // name, so an updated row ends up the same as a freshly inserted one. The #-delimited
            // date literals go to the driver as written.
            OdbcCommand cmd = new OdbcCommand(
                " UPDATE N1030_DATASBTTBL " +
                "  SET N1030_EXCELTEMP='', " +
                "  N1030_DATASBTNM=?, " +
                "  N1030_PRINTUSEKBN='0', " +
                "  N1030_CONVUSEKBN='0', " +
                "  N1030_RECSIZE=0, " +
                "  N1030_SYSUSERID='NAA01', " +
                "  N1030_SYSREGDATE=#2026/04/13 00:00:00#, " +
                "  N1030_SYSUPDDATE=#2026/04/13 00:00:00#, " +
                "  N1030_DUMMY='' " +
                "  WHERE " +
                "  N1030_DATASBT=?"
                , odbcConn);

            // The order of Add must match the order of the ? marks: the name comes first in SET
            // and the code last in WHERE.
            cmd.Parameters.Add("DATASBTNM", OdbcType.Text);
            cmd.Parameters.Add("DATASBT", OdbcType.Text);

            return cmd;
        }

        static private OdbcCommand MakeCmdInsertN1030(OdbcConnection odbcConn)
        {
            OdbcCommand cmd = new OdbcCommand(
                " INSERT INTO N1030_DATASBTTBL(" +
                "  N1030_DATASBT, " +
                "  N1030_DATASBTNM, " +
                "  N1030_EXCELTEMP, " +
                "  N1030_PRINTUSEKBN, " +
                "  N1030_CONVUSEKBN, " +
                "  N1030_RECSIZE, " +
                "  N1030_SYSUSERID, " +
                "   N1030_SYSREGDATE, " +
                "   N1030_SYSUPDDATE, " +
                "   N1030_DUMMY) VALUES(?,?,'','0','0',0,'NAA01',#2026/04/13 00:00:00#,#2026/04/13 00:00:00#,'')"
                , odbcConn);

            // The insert lists the code before the name, the reverse of the update, so these two
            // Add calls are ordered to match.
            cmd.Parameters.Add("DATASBT", OdbcType.Text);
            cmd.Parameters.Add("DATASBTNM", OdbcType.Text);

            return cmd;
        }

        static private OdbcCommand MakeCmdQueryN2030(OdbcConnection odbcConn)
        {
            // Same existence check as for N1030, against the second table.
            OdbcCommand cmd = new OdbcCommand(
                " SELECT " +
                "   * " +
                " FROM N2030_PRTDATASBTTBL " +
                " WHERE " +
                "       N2030_DATASBT = ?"
                , odbcConn);

            cmd.Parameters.Add("DATASBT", OdbcType.Text);

            return cmd;
        }

        static private OdbcCommand MakeCmdUpdateN2030(OdbcConnection odbcConn)
        {
            // Mirrors the N1030 update column for column; a change to one of the two should be
            // matched in the other.
            OdbcCommand cmd = new OdbcCommand(
                " UPDATE N2030_PRTDATASBTTBL " +
                "  SET N2030_EXCELTEMP='', " +
                "  N2030_DATASBTNM=?, " +
                "  N2030_PRINTUSEKBN='0', " +
                "  N2030_CONVUSEKBN='0', " +
                "  N2030_RECSIZE=0, " +
                "  N2030_SYSUSERID='NAA01', " +
                "  N2030_SYSREGDATE=#2026/04/13 00:00:00#, " +
                "  N2030_SYSUPDDATE=#2026/04/13 00:00:00#, " +
                "  N2030_DUMMY='' " +
                "  WHERE " +
                "  N2030_DATASBT=?"
                , odbcConn);

            // The name comes before the code, matching the two ? marks in SET and WHERE.
            cmd.Parameters.Add("DATASBTNM", OdbcType.Text);
            cmd.Parameters.Add("DATASBT", OdbcType.Text);

            return cmd;
        }

        static private OdbcCommand MakeCmdInsertN2030(OdbcConnection odbcConn)
        {
            OdbcCommand cmd = new OdbcCommand(
                " INSERT INTO N2030_PRTDATASBTTBL(" +
                "  N2030_DATASBT, " +
                "  N2030_DATASBTNM, " +
                "  N2030_EXCELTEMP, " +
                "  N2030_PRINTUSEKBN, " +
                "  N2030_CONVUSEKBN, " +
                "  N2030_RECSIZE, " +
                "  N2030_SYSUSERID, " +
                "   N2030_SYSREGDATE, " +
                "   N2030_SYSUPDDATE, " +
                "   N2030_DUMMY) VALUES(?,?,'','0','0',0,'NAA01',#2026/04/13 00:00:00#,#2026/04/13 00:00:00#,'')"
                , odbcConn);

            // The code comes before the name, matching the VALUES list.
            cmd.Parameters.Add("DATASBT", OdbcType.Text);
            cmd.Parameters.Add("DATASBTNM", OdbcType.Text);

            return cmd;
        }
    }
}

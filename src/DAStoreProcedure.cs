/*
 * Wraps SQL Server stored-procedure calls in two styles. The first group takes a connection
 * string, opens and closes a connection per call, and builds the procedure's parameters from a
 * three-column string table (Parameter, Value, DataType). The second group expects the caller to
 * open a connection with createConn, start a transaction with createTran, pass both to InsertBySP
 * or UpdateBySP, then call commitTran and closeConn. fn_CreateParameterTable and
 * fn_CreateParameterrRow build the parameter table that both styles read. Each parameter row
 * becomes a Date, DateTime or NVarChar parameter depending on its DataType text, and the other
 * type names listed in the comments fall through to NVarChar.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;

/// <summary>
/// 執行 Store Procedure
/// </summary>
public class DAStoreProcedure
{
    #region 版本1
    /// <summary>
    /// 檢查MS SQL Server 連線
    /// </summary>
    public string[] checkConnection(string connStr)
    {
        // Unlike the DASqlCommand version, success is coded "1" and failure "0"; slot 1 carries
        // the success text or the exception message.
        string[] returnArray = new string[2];
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                returnArray[0] = "1";
                returnArray[1] = "檢查連線成功";
            }
        }
        catch (Exception ex)
        {
            returnArray[0] = "0";
            returnArray[1] = ex.Message.ToString();
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return returnArray;
    }
    /// <summary>
    /// 執行 Store Procedure 查詢
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    public DataTable GetDTBySP(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        SqlDataReader dr = null;
        DataTable dt = null;

        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;

                // A null parameter table runs the procedure with no parameters, and an empty table
                // does the same.
                if (parameterDT != null)
                {
                    foreach (DataRow row in parameterDT.Rows)
                    {
                        // Only the exact, case-sensitive texts "Date" and "DateTime" get typed
                        // parameters; anything else, including "Int", "Decimal", "as_is" or a
                        // DBNull DataType (whose ToString is ""), is sent as NVarChar and left for
                        // SQL Server to convert.
                        switch (row["DataType"].ToString())
                        {
                            case ("Date"):
                                // DateTime.Parse uses the current culture and throws
                                // FormatException on an empty or unparseable Value, which aborts
                                // the call before the procedure runs.
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            case ("DateTime"):
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            default:
                                // Here an empty Value is sent as an empty string, not NULL; the
                                // methods with the extra check below send DBNull instead.
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                                break;
                        }
                    }
                }
                // The reader's rows are loaded into the returned table; exceptions from parsing,
                // opening or executing reach the caller after the finally block closes the
                // connection.
                dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
            if (dr != null)
                dr.Close();
        }
        return dt;
    }
    /// <summary>
    /// 執行 Store Procedure 取得值
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    /// <returns>String</returns>
    public string GetValueBySP(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        SqlDataReader dr = null;
        string returnValue = null;

        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;

                // As in GetDTBySP, a null parameter table skips binding, but this default branch
                // also turns an empty Value into SQL NULL.
                if (parameterDT != null)
                {
                    foreach (DataRow row in parameterDT.Rows)
                    {
                        switch (row["DataType"].ToString())
                        {
                            case ("Date"):
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            case ("DateTime"):
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            default:
                                // Empty Value maps to SQL NULL. Example: row ("@Name", "",
                                // "NVarChar") binds @Name to DBNull.Value, while ("@Name", "A",
                                // "") binds the string "A".
                                if (row["Value"].ToString() == "")
                                {
                                    cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                                }
                                else
                                {
                                    cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                                }
                                break;
                        }
                    }
                }
                // The procedure must declare an output parameter named @RETURN_VALUE; its text,
                // sized to 50 characters, is the method's result, and if the procedure never sets
                // it the DBNull value becomes an empty string.
                SqlParameter parameter = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.NVarChar, 50);
                parameter.Direction = ParameterDirection.Output;
                // ExecuteNonQuery fills the output parameter; any result sets the procedure
                // returns are discarded.
                cmd.ExecuteNonQuery();
                returnValue = parameter.Value.ToString();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
            if (dr != null)
                dr.Close();
        }
        return returnValue;
    }
    /// <summary>
    /// 執行 Store Procedure 取得值
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    /// <returns>String</returns>
    public string GetValueIdentityBySP(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        SqlDataReader dr = null;
        string returnValue = null;

        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;

                if (parameterDT != null)
                {
                    foreach (DataRow row in parameterDT.Rows)
                    {
                        switch (row["DataType"].ToString())
                        {
                            case ("Date"):
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            case ("DateTime"):
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                                break;
                            default:
                                // As in GetDTBySP, an empty Value is passed as an empty string
                                // rather than NULL.
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                                break;
                        }
                    }
                }
                // Both @RETURN_VALUE and @RETURN_IDENTITY are added as integer outputs, so the
                // procedure must declare both; the method returns @RETURN_VALUE converted to text.
                SqlParameter parameter = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int, 50);
                SqlParameter identityParameter = cmd.Parameters.Add("@RETURN_IDENTITY", SqlDbType.Int, 50);
                parameter.Direction = ParameterDirection.Output;
                identityParameter.Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                returnValue = parameter.Value.ToString();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
            if (dr != null)
                dr.Close();
        }
        return returnValue;
    }
    /// <summary>
    /// 執行 Store Procedure 新增
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    public int InsertBySP(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        int returnCount = 0;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // parameterDT must not be null here (an empty table is fine); a null table throws
                // NullReferenceException when Rows is read.
                foreach (DataRow row in parameterDT.Rows)
                {
                    switch (row["DataType"].ToString())
                    {
                        case ("Date"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        case ("DateTime"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        default:
                            // An empty Value, including a DBNull cell whose text is empty, becomes
                            // SQL NULL rather than an empty string.
                            if (row["Value"].ToString() == "")
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                            }
                            break;
                    }
                }
                // Returns the rows affected as reported by ExecuteNonQuery, which is -1 when the
                // procedure sets NOCOUNT on.
                returnCount = cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return returnCount;
    }
    public int InsertBySPGetIdx(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;        
        int returnCount = 0;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;                
                foreach (DataRow row in parameterDT.Rows)
                {
                    switch (row["DataType"].ToString())
                    {
                        case ("Date"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        case ("DateTime"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        default:
                            if (row["Value"].ToString() == "")
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                            }
                            break;
                    }
                }

                // Declared Int with Output direction, so the procedure must declare @ReturnValue
                // as an OUTPUT parameter of a type convertible to int.
                SqlParameter parameter = cmd.Parameters.Add("@ReturnValue", SqlDbType.Int);
                parameter.Direction = ParameterDirection.Output;
                // The affected-row count from ExecuteNonQuery is not kept; the result comes only
                // from @ReturnValue.
                cmd.ExecuteNonQuery();
                // Int32.Parse of the output's text throws FormatException if the procedure leaves
                // @ReturnValue unset, because DBNull's text is empty.
                returnCount = Int32.Parse(parameter.Value.ToString());
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return returnCount;
    }
    
    /// <summary>
    /// 執行 Store Procedure 異動
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    public int UpdateBySP(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        int returnCount = 0;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                foreach (DataRow row in parameterDT.Rows)
                {
                    // This method alone upper-cases DataType, so "date", "Date" and "DATE" all
                    // select the Date branch, and it also accepts "NULL" to force SQL NULL
                    // whatever the Value holds.
                    switch (row["DataType"].ToString().ToUpper())
                    {
                        case ("DATE"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        case ("DATETIME"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        // Example: row ("@Memo", "keep", "null") binds @Memo to DBNull.Value even
                        // though Value is not empty.
                        case ("NULL"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                            break;
                        // Any other DataType, including an empty one, lands here with the same
                        // empty-to-NULL rule as InsertBySP.
                        default:
                            if (row["Value"].ToString() == "")
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                            }
                            break;
                    }

                }
                // Returns the affected-row count from ExecuteNonQuery; the connection is closed in
                // finally whether or not execution throws, and exceptions reach the caller.
                returnCount = cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return returnCount;
    }
    /// <summary>
    /// 執行 Store Procedure 異動
    /// </summary>
    /// <param name="connStr">連接字串</param>
    /// <param name="spName">Store Procedure Name</param>
    /// <param name="parameterDT">
    /// Store Procedure 的參數清單（參數清單中若有資料來源為欄位名稱時需指定資料型態）
    /// Parameter|Value|DataType
    /// Parameter（以“@”開頭，後面接參數名稱）
    /// DataType 參數型態（如以欄位名稱指定為值，則需指定對應資料型態：[as_is：不處理（預設）|NVarChar：字串|Int：整數|Decimal：數值|Date：日期|DateTime：時間]
    /// </param>
    public string UpdateBySP_GetMessage(string connStr, string spName, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        SqlDataReader dr = null;
        DataTable dt = null;
        string returnMsg = "0";
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(spName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // parameterDT must not be null, and DataType matching is case-sensitive as in
                // InsertBySP.
                foreach (DataRow row in parameterDT.Rows)
                {
                    switch (row["DataType"].ToString())
                    {
                        case ("Date"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        case ("DateTime"):
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                            break;
                        default:
                            if (row["Value"].ToString() == "")
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                            }
                            else
                            {
                                cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                            }
                            break;
                    }

                }
                dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
                // The procedure must return a result set whose first row has a MESSAGE column;
                // with no rows Rows[0] throws IndexOutOfRangeException, and a missing column
                // throws ArgumentException.
                returnMsg = dt.Rows[0]["MESSAGE"].ToString();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return returnMsg;
    }
    #endregion

    #region 版本2
    #region "連線"

    /// <summary>
    /// 建立並開啟MS SQL Server 連線
    /// </summary>
    public System.Data.SqlClient.SqlConnection createConn(string connStr)
    {        
        // The returned connection is already open and owned by the caller, who must later pass it
        // to closeConn; exceptions from Open reach the caller.
        SqlConnection conn = null;
        conn = new SqlConnection(connStr);
        conn.Open();
        return conn;
    }
    /// <summary>
    /// 建立MS SQL Server 交易物件
    /// </summary>
    public System.Data.SqlClient.SqlTransaction createTran(System.Data.SqlClient.SqlConnection conn)
    {
        // If BeginTransaction throws, for example because conn is closed, null or already has a
        // transaction, the catch returns null, so callers must check the result before passing it
        // on.
        SqlTransaction tran = null;
        try
        {
            string str = DateTime.Now.ToString("yyyyMMddHHmmssfff"); //使用交易需要命名，用當下時間當作名稱
            tran = conn.BeginTransaction(str);            
        }
        catch
        {
            return tran;
        }       
        return tran;
    }
    /// <summary>
    /// MS SQL Server 認可交易
    /// </summary>
    public int commitTran(System.Data.SqlClient.SqlTransaction tran)
    {
        // Commit throws if the transaction was already committed or rolled back, for example by a
        // failed InsertBySP or UpdateBySP; 1 is returned only when Commit completes.
        tran.Commit();
        return 1;
    }
    /// <summary>
    /// MS SQL Server 關閉連線
    /// </summary>
    public int closeConn(System.Data.SqlClient.SqlConnection conn)
    {
        // Close on a connection that is already closed, such as one closed by a failed insert or
        // update, does not throw; the return is always 1.
        conn.Close();
        return 1;
    }
    #endregion

    #region 新增

    /// <summary>
    /// 執行 Store Procedure 新增
    /// </summary>
    public int InsertBySP(System.Data.SqlClient.SqlConnection conn, string spName,System.Data.SqlClient.SqlTransaction tran, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();

        int returnCount = 0;
        try            
        {
            // conn must already be open, as createConn returns it; on success this method neither
            // opens nor closes it.
            SqlCommand cmd = new SqlCommand(spName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // The command must carry the transaction because SqlClient rejects a command on a
            // connection with a pending local transaction unless the command is enlisted in it.
            cmd.Transaction = tran;
            // A null parameterDT throws inside the try and is handled like any other failure,
            // rolling back the transaction.
            foreach (DataRow row in parameterDT.Rows)
            {
                switch (row["DataType"].ToString())
                {
                    case ("Date"):
                        cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                        break;
                    case ("DateTime"):
                        cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                        break;
                    default:
                        if (row["Value"].ToString() == "")
                        {
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                        }
                        else
                        {
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                        }
                        break;
                }
            }
            // On success the affected-row count is returned and the transaction stays open, so
            // several calls can share it before commitTran.
            returnCount = cmd.ExecuteNonQuery();
        }
        catch (System.Exception)
        {
            // Any failure, including a DateTime.Parse error before execution, rolls back the whole
            // transaction, closes the connection and is swallowed, so the caller gets 0 and a
            // later commitTran on the same transaction throws.
            if (tran != null)
                tran.Rollback();

            if (conn != null)
                conn.Close();

        }        
        return returnCount;
    }
    #endregion

    #region 更新

    /// <summary>
    /// 執行 Store Procedure 異動
    /// </summary>
    public int UpdateBySP(System.Data.SqlClient.SqlConnection conn, string spName, System.Data.SqlClient.SqlTransaction tran, DataTable parameterDT)
    {
        SqlDataAdapter da = new SqlDataAdapter();

        int returnCount = 0;
        try
        {
            SqlCommand cmd = new SqlCommand(spName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Transaction = tran;
            
            // A null parameterDT also lands in the catch below, rolling back the transaction.
            foreach (DataRow row in parameterDT.Rows)
            {                
                // Unlike the connection-string UpdateBySP, DataType is matched case-sensitively
                // here and "NULL" has no branch of its own, so it falls to the NVarChar case.
                switch (row["DataType"].ToString())
                {
                    case ("Date"):
                        cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.Date).Value = DateTime.Parse(row["Value"].ToString());
                        break;
                    case ("DateTime"):
                        cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.DateTime).Value = DateTime.Parse(row["Value"].ToString());
                        break;
                    default:
                        if (row["Value"].ToString() == "")
                        {
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = DBNull.Value;
                        }
                        else
                        {
                            cmd.Parameters.Add(row["Parameter"].ToString(), SqlDbType.NVarChar).Value = row["Value"].ToString();
                        }
                        break;
                }
            }
            // Success leaves conn open and tran pending for further calls or commitTran.
            returnCount = cmd.ExecuteNonQuery();
        }
        catch (System.Exception)
        {
            // Same failure handling as the transactional InsertBySP: the transaction is rolled
            // back, conn is closed and 0 is returned, which is also what a procedure affecting no
            // rows returns.
            if (tran != null)
                tran.Rollback();

            if (conn != null)
                conn.Close();

        }
        return returnCount;
    }
    #endregion

    #region 建立SP參數清單的DataTable
    /// <summary>
    /// 執行 Store Procedure() 建立DataTable
    /// </summary>
    public DataTable fn_CreateParameterTable()
    {
        // The table's three string columns carry the exact names every SP method reads by indexer;
        // renaming one makes those lookups throw ArgumentException.
        DataTable myDT = new DataTable("ParameterList");
        DataColumn parameter=myDT.Columns.Add("Parameter", typeof(string));
        DataColumn value = myDT.Columns.Add("Value", typeof(string));
        DataColumn dataType = myDT.Columns.Add("DataType", typeof(string));
        // The returned table has no rows; add one per procedure parameter with
        // fn_CreateParameterrRow.
        return myDT;
    }
    /// <summary>
    /// 執行 Store Procedure() DataTable 新增DataRow
    /// </summary>
    /// <param name="myDT">DataTable</param>
    /// <param name="myParameter">參數名稱</param>
    /// <param name="myValue">參數值</param>
    /// <param name="myDataType">參數資料型態</param>
    public void fn_CreateParameterrRow(DataTable myDT, string myParameter, string myValue, string myDataType)
    {
        // Example: fn_CreateParameterrRow(dt, "@Id", "5", "Int") appends a row that the SP methods
        // send as NVarChar "5", since "Int" has no branch of its own; rows are bound in the order
        // they were added.
        DataRow dr = myDT.NewRow();
        dr["Parameter"] = myParameter;
        dr["Value"] = myValue;
        dr["DataType"] = myDataType;
        myDT.Rows.Add(dr);
    }
    #endregion
    #endregion

}

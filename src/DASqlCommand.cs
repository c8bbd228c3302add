/*
 * Runs ad-hoc SQL text against SQL Server, with each method opening its own connection from the
 * given connection string and closing it before returning. checkConnection reports success or
 * failure as a code/message pair instead of throwing, while the query and update methods let any
 * database exception reach the caller after cleanup.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;

public class DASqlCommand
{
    /// <summary>
    /// 檢查MS SQL Server 連線
    /// </summary>
    public string[] checkConnection(string connStr)
    {
        // Slot 0 holds the status code ("01" when Open succeeds, "99" on any exception) and slot 1
        // the success text or the exception message.
        string[] returnArray = new string[2];
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                returnArray[0] = "01";
                returnArray[1] = "檢查連線成功";
            }
        }
        catch (Exception ex)
        {
            returnArray[0] = "99";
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
    /// 依SqlCommand 得到 DataTable
    /// </summary>
    public DataTable GetDTBySqlCommand(string connStr, string commendStr)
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
                // The command is built with the connection string as its text, then CommandText
                // replaces it with commendStr on the next line, so only commendStr is executed.
                SqlCommand cmd = new SqlCommand(connStr, conn);
                cmd.CommandText = commendStr;
                cmd.CommandType = CommandType.Text;
                dr = cmd.ExecuteReader();
                dt = new DataTable();
                // Load reads the whole reader into the table, so all rows are in memory before the
                // connection is disposed.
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
    /// 依SqlCommand 異動資料，傳回影響筆數
    /// </summary>
    public int UpdateBySqlCommand(string connStr, string commendStr)
    {
        SqlDataAdapter da = new SqlDataAdapter();
        SqlConnection conn = null;
        int rtCount = 0;
        try
        {
            using (conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(connStr, conn);
                cmd.CommandText = commendStr;
                cmd.CommandType = CommandType.Text;
                rtCount = cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            if (conn != null)
                conn.Close();
        }
        return rtCount;
    }

}

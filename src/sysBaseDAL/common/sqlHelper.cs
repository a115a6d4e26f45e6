/*
 * Runs raw SQL text against the connection string given at construction and opens a new connection
 * for each call. It returns either a filled DataTable or a count of affected rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace sysBaseDAL.common
{
    public class sqlHelper
    {
        private string connectionString;
        public sqlHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }
        /// <summary>执行查询，返回结果</summary>
        public DataTable getTableData(string sql)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlDataAdapter da = new SqlDataAdapter(sql, conn);
                // Fill opens and closes the connection itself, so no Open call is needed here.
                da.Fill(dt);
            }
            return dt;
        }
        /// <summary>执行修改数据的语句，返回其结果</summary>
        public DataTable commExecAndReturn(string sql)
        {
            // A plain alias of getTableData: only the first result set the statement produces ends
            // up in the table.
            return getTableData(sql);
        }
        /// <summary>执行修改数据的语句，返回影响的行数</summary>
        public int commExec(string sql)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                // The connection is disposed as the using block exits after the return value is
                // taken.
                return cmd.ExecuteNonQuery();
            }
        }
    }
}

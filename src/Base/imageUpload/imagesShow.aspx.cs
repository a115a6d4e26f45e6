/*
 * Shows, uploads and deletes one image tied to a record key made of iformid, tablename, irecno and
 * imageid, stored as a row in FileUplad plus a file under images/<sYearMonth>/. On first load it
 * either writes a small HTML fragment for list views and ends the response (otype getListImage or
 * getListImageN), or points Image1 at the stored file and hides the upload controls in view mode.
 * The upload handler replaces the key's row, saves the file and a "_compress" thumbnail. The
 * delete handler removes the row and both files. All three build the same file name,
 * <iformid>_<tablename>_<irecno>_<imageid>_<sFileName>, so a change to it must be made everywhere.
 */
using System;
using System.Data;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using sysBaseDAL.common;
using System.IO;
using sysBaseBll;
public partial class Base_imageUpload_imagesShow : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Doubles every single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
    /// becomes O''Brien; null becomes an empty string, so a missing parameter is compared against
    /// ''.
    /// </summary>
    private static string SqlValue(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }
    private static bool IsInsideFolder(string folder, string path)
    {
        // The trailing separator is added so that a sibling folder sharing the prefix, such as
        // images2 next to images, does not pass. For folder C:\site\images the base is
        // C:\site\images\; a path like C:\site\images\..\web.config resolves to C:\site\web.config
        // and fails the check.
        string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        // Runs only on the first request; button postbacks skip it. btnDelete_Click relies on
        // Image1.ImageUrl having been set here or by an upload.
        if (!IsPostBack)
        {
            #region   获取参数
            // Request.Params also reads form, cookie and server values, while the click handlers
            // read only the query string.
            string otype = Request.Params["otype"] == null ? "" : Request.Params["otype"].ToString();
            string iformid = Request.Params["iformid"] == null ? "" : Request.Params["iformid"].ToString();
            string tablename = Request.Params["tablename"] == null ? "" : Request.Params["tablename"].ToString();
            string irecno = Request.Params["irecno"] == null ? "" : Request.Params["irecno"].ToString();
            string usetype = Request.Params["usetype"] == null ? "view" : Request.Params["usetype"].ToString();
            // Convert.ToInt32 throws on a non-numeric width or height, and this is outside any try
            // block.
            int width = Request.Params["width"] == null ? 300 : Convert.ToInt32(Request.Params["width"]);
            int height = Request.Params["height"] == null ? 180 : Convert.ToInt32(Request.Params["height"]);
            string imageid = Request.Params["imageid"] == null ? "" : Request.Params["imageid"].ToString();
            #endregion
            #region 获取图片。（新的列表查看图片时使用）
            // List cell mode: writes a 25px image in a 30px bordered box whose hover calls the
            // client function ShowFloatingImage, then ends the response without rendering the
            // page.
            if (otype == "getListImage")
            {
                sqlHelper sh = new sqlHelper(ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                // Only the first matching row is used if several exist.
                DataTable dtImage = sh.getTableData("select sYearMonth,sFileName from FileUplad where iFormID='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "'");
                if (dtImage.Rows.Count > 0)
                {
                    Response.Clear();
                    // Only sYearMonth and sFileName come from the row; the key parts come from the
                    // request as given. The pattern must match the one used when saving in
                    // Button1_Click.
                    string path = "/Base/imageUpload/images/" + dtImage.Rows[0]["sYearMonth"] + "/" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + dtImage.Rows[0]["sFileName"].ToString();
                    Response.ContentType = "text/html";
                    Response.Write("<div style=\"margin:auto; width:30px;height:30px;border:solid 1px #a0a0a0;\"><img alt=\"" + HttpUtility.HtmlEncode(dtImage.Rows[0]["sFileName"].ToString()) + "\" width=\"25px\" height=\"25px\" src=\"" + HttpUtility.HtmlEncode(path) + "\" onmouseover=\"ShowFloatingImage(this, 300, 300);\" /></div>");
                    // Response.End stops page processing here, so the page markup is never added
                    // to the fragment.
                    Response.End();
                }
                else
                {
                    Response.Clear();
                    Response.ContentType = "text/html";
                    // An empty body tells the caller that no image exists for this key.
                    Response.Write("");
                    Response.End();
                }
                return;
            }
            #endregion
            #region 获取图片。（新的列表查看缩略图片时使用）
            // Thumbnail list mode: a bare image without the wrapper box or hover handler, carrying
            // a custom source attribute.
            if (otype == "getListImageN")
            {
                sqlHelper sh = new sqlHelper(ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                DataTable dtImage = sh.getTableData("select sYearMonth,sFileName from FileUplad where iFormID='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "'");
                // index is used only in the source attribute value.
                string index = Request.Params["index"] == null ? "" : Request.Params["index"].ToString();
                
                if (dtImage.Rows.Count > 0)
                {
                    Response.Clear();
                    string path = "/Base/imageUpload/images/" + dtImage.Rows[0]["sYearMonth"] + "/" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + dtImage.Rows[0]["sFileName"].ToString();
                    Response.ContentType = "text/html";
                    
                    // The source value is image_<tablename>_<irecno>_<imageid>_<index>,
                    // HTML-encoded like every other request-derived value written here.
                    Response.Write("<img source=\"" + HttpUtility.HtmlEncode("image_" + tablename + "_" + irecno + "_" + imageid + "_" + index) + "\"" + " alt=\"" + HttpUtility.HtmlEncode(dtImage.Rows[0]["sFileName"].ToString()) + "\" width=\"25px\" height=\"25px\" style=\"border:0px;\" src=\"" + HttpUtility.HtmlEncode(path) + "\" />");
                    Response.End();
                }
                else
                {
                    Response.Clear();
                    Response.ContentType = "text/html";
                    Response.Write("");
                    Response.End();
                }
                return;
            }
            #endregion

            #region 获取图片显示页面
            // Defaults here are 300 by 180 when width or height is absent.
            this.Image1.Width = width;
            this.Image1.Height = height;
            // A missing usetype counts as view; any other value leaves the upload and delete
            // controls visible.
            if (usetype == "view")
            {
                FileUpload1.Visible = false;
                btn.Visible = false;
                btnDelete.Visible = false;
            }
            try
            {
                sqlHelper sh = new sqlHelper(ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                // iRecNo is also read so the client side gets the row's own number.
                DataTable dt1 = sh.getTableData("select iRecNo,sYearMonth,sFileName,iTableRecNo from FileUplad where iformid='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "'");
                if (dt1.Rows.Count > 0)
                {
                    string path = "/Base/imageUpload/images/" + dt1.Rows[0]["sYearMonth"].ToString() + "/" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + dt1.Rows[0]["sFileName"].ToString();
                    this.Image1.ImageUrl = path;
                    // iRecNo is set only when a row exists, while the key attributes below are
                    // always added, so openImageWindow receives the key even when no image is
                    // stored.
                    Image1.Attributes.Add("iRecNo", dt1.Rows[0]["iRecNo"].ToString());
                }
                this.Image1.Attributes.Add("iTableRecNo", irecno);
                this.Image1.Attributes.Add("tablename", tablename);
                this.Image1.Attributes.Add("iformid", iformid);
                Image1.Attributes.Add("onclick", "openImageWindow(this)");

                Image1.Attributes.Add("style", "cursor:pointer");
                
            }
            catch (Exception ex)
            {
                // The message is written ahead of the page markup rather than in an alert.
                Response.Write(ex.Message);
            }
            #endregion
        }
    }
    /// <summary>
    /// Upload flow: check size, check type, replace the row, save the file, make the thumbnail,
    /// then clean up other files found for the record.
    /// </summary>
    protected void Button1_Click(object sender, EventArgs e)
    {
        if (FileUpload1.HasFile)
        {
            string type = FileUpload1.PostedFile.ContentType.ToLower();
            // Used in the extension whitelist below.
            string extension = Path.GetExtension(FileUpload1.FileName).ToLower();//只接受图片的扩展名，以免保存可在服务器上执行的文件
            int filelength = FileUpload1.PostedFile.ContentLength;//获取文件大小
            // filesize is in megabytes, default 4; e.g. filesize=2 allows up to 2 × 1048576 =
            // 2097152 bytes. int.Parse throws on non-numeric input outside the try block.
            int filesize = Request["filesize"] == null ? 4 : int.Parse(Request["filesize"].ToString());//文件上传的大小，默认为4M
            if (filelength > 1048576 * filesize)
            {
                ClientScript.RegisterStartupScript(GetType(), "", "<script>alert(\"文件太大，不能超过" + filesize.ToString() + "M\")</script>");//判断文件是否超过上传的大小
            }
            else
            {
                // Both tests must pass; the content type is whatever the browser sent, and the
                // extension comes from the posted file name.
                if (type.Contains("image") && Array.IndexOf(new string[] { ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".webp" }, extension) >= 0)
                {
                    #region //判断图片格式 类型转换
                    string iformid = Request.QueryString["iformid"] == null ? "" : Request.QueryString["iformid"].ToString();
                    string tablename = Request.QueryString["tablename"] == null ? "" : Request.QueryString["tablename"].ToString();
                    string irecno = Request.QueryString["irecno"] == null ? "" : Request.QueryString["irecno"].ToString();
                    string usetype = Request.QueryString["usetype"] == null ? "view" : Request.QueryString["usetype"].ToString();
                    int width = Request.QueryString["width"] == null ? 100 : Convert.ToInt32(Request.QueryString["width"]);
                    int height = Request.QueryString["height"] == null ? 120 : Convert.ToInt32(Request.QueryString["height"]);
                    string imageid = Request.QueryString["imageid"] == null ? "" : Request.QueryString["imageid"].ToString();
                    // The current year-month names the folder and is stored as sYearMonth, so
                    // display and delete can find the file later.
                    string dt = DateTime.Now.ToString("yyyy-MM");
                    StringBuilder strsql = new StringBuilder();
                    // Delete, insert and SELECT SCOPE_IDENTITY() go out as one batch. The key
                    // keeps a single row, and the new identity comes back as the first cell of the
                    // result.
                    strsql.Append(" delete from FileUplad where iformid='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "'");
                    strsql.Append(" insert into FileUplad (iFormID,sTableName,iTableRecNo,sYearMonth,sFileName,sFileShowName,sUserID,dInputDate,sImageID,iType) values ");
                    // The time stamp prefix keeps repeated uploads of the same file name from
                    // overwriting each other.
                    string current = System.DateTime.Now.ToString("yyyyMMddHHmmss_ffff", System.Globalization.DateTimeFormatInfo.InvariantInfo);// 给插入的文件重命名 以免重复
                    // fname is what sFileName holds, so the saved file's name is the key prefix
                    // plus this value.
                    string fname = current + "_" + FileUpload1.FileName;//存入数据库的文件名、文件要插入到、图片上显示的标题，添加修改添加删除 
                    // sFileShowName comes from TextBox1, and dInputDate uses the server's current
                    // culture format.
                    strsql.Append(" ('" + SqlValue(iformid) + "','" + SqlValue(tablename) + "','" + SqlValue(irecno) + "','" + dt + "','" + SqlValue(fname) + "','" + SqlValue(TextBox1.Text) + "','" + SqlValue(HttpContext.Current.User.Identity.Name) + "','" + System.DateTime.Now.ToString() + "','" + SqlValue(imageid) + "',1) ");
                    strsql.Append(" select SCOPE_IDENTITY() as r ");
                    try
                    {

                        #region 判断文件存放路径
                        sqlHelper sh = new sqlHelper(ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                        // Mapped relative to this page's folder, so it is the same images folder
                        // the /Base/imageUpload/images/ URLs in Page_Load point to.
                        string vpath = Server.MapPath("images");
                        string newfile = vpath + "//" + dt + "//" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + fname;
                        // Checked before any database write, so a key that escapes the folder
                        // leaves the table untouched.
                        if (!IsInsideFolder(vpath, newfile))
                        {
                            throw new ArgumentException("文件路径不正确");
                        }
                        // The row is written before the file is saved, so an exception below
                        // leaves the new row in place and only the alert reports it.
                        DataTable dt1 = sh.commExecAndReturn(strsql.ToString());
                        // One subfolder per month, created on first use.
                        if (!Directory.Exists(vpath + "//" + dt))//判断文件夹是否存在
                        {
                            Directory.CreateDirectory(vpath + "//" + dt);
                        }
                        FileUpload1.SaveAs(newfile);//文件保存的路径
                        #endregion
                        #region 生成新的
                        // fname always has a dot here because the extension passed the whitelist;
                        // e.g. ..._photo.jpg gives ..._photo_compress.jpg.
                        int filepoint = fname.LastIndexOf(".");
                        string newstrname = fname.Substring(0, filepoint);
                        string newfilename = newstrname + "_compress." + fname.Substring(filepoint + 1, fname.Length - filepoint - 1);
                        string newpath = vpath + "//" + dt + "//" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + newfilename;
                        if (!IsInsideFolder(vpath, newpath))
                        {
                            throw new ArgumentException("文件路径不正确");
                        }
                        imageHelper bm = new imageHelper();
                        // Reads the saved original at newfile and writes the thumbnail to newpath,
                        // which is the name display code elsewhere would derive by inserting
                        // _compress.
                        bm.getThumImage(newfile, 15, 3, newpath);
                        #endregion
                        #region 判断是否只能保留一张图片
                        // Relative URL; from this page it resolves to the same folder as the
                        // absolute path used in Page_Load.
                        Image1.ImageUrl = "images/" + dt + "/" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + fname;
                        // The first cell of the batch result is the new identity from
                        // SCOPE_IDENTITY().
                        Image1.Attributes["iRecNo"] = dt1.Rows[0][0].ToString();
                        // Outside add mode, the stored procedure lists paths for the record, and
                        // each file and its _compress twin is deleted. Errors are swallowed so
                        // that cleanup does not turn a successful upload into an alert.
                        if (usetype != "add")
                        {
                            try
                            {
                                DataTable dt2 = sh.commExecAndReturn("exec SpGetFilePathWithoutData '" + SqlValue(iformid) + "','" + SqlValue(tablename) + "','" + SqlValue(irecno) + "' ");
                                if (dt2.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dt2.Rows.Count; i++)
                                    {
                                        string spath = dt2.Rows[i]["sPath"].ToString();
                                        // sPath is taken as relative to the images folder,
                                        // including its month subfolder.
                                        string f = Server.MapPath("images/" + spath);
                                        if (File.Exists(f))
                                        {
                                            File.Delete(f);
                                        }
                                        // The thumbnail name is derived the same way as at upload:
                                        // _compress is inserted before the last dot.
                                        int point = spath.LastIndexOf(".");
                                        if (point >= 0)//文件名没有扩展名时没有缩略图
                                        {
                                            string newstrnamea = spath.Substring(0, point);
                                            string newfilenamea = newstrnamea + "_compress." + spath.Substring(point + 1, spath.Length - point - 1);
                                            string fa = Server.MapPath("images/" + newfilenamea);
                                            if (File.Exists(fa))
                                            {
                                                File.Delete(fa);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Line breaks are escaped so the message stays inside one JavaScript
                        // string literal.
                        ClientScript.RegisterStartupScript(GetType(), "", "<script>alert(\"" + ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>");
                    }
                    #endregion
                }
                else
                {
                    ClientScript.RegisterStartupScript(GetType(), "", "<script>alert('文件格式不正确！')</script>");//判断文件类型
                }
                // Reached after a format check either way, but not after a too-large file.
                this.TextBox1.Text = "";
                this.TextBox2.Text = "";
            }
        }
        else
        {
            ClientScript.RegisterStartupScript(GetType(), "", "<script>alert('你还没有选择文件');</script>");//保存时没有选择文件
        }
    }
    /// <summary>
    /// Deletes the row and both files for the key currently shown.
    /// </summary>
    protected void btnDelete_Click(object sender, EventArgs e)
    {
        // Nothing happens unless an image is shown, which also covers a second click after a
        // delete.
        if (Image1.ImageUrl != "")
        {
            string iformid = Request.QueryString["iformid"] == null ? "" : Request.QueryString["iformid"].ToString();
            string tablename = Request.QueryString["tablename"] == null ? "" : Request.QueryString["tablename"].ToString();
            string irecno = Request.QueryString["irecno"] == null ? "" : Request.QueryString["irecno"].ToString();
            string usetype = Request.QueryString["usetype"] == null ? "view" : Request.QueryString["usetype"].ToString();
            int width = Request.QueryString["width"] == null ? 100 : Convert.ToInt32(Request.QueryString["width"]);
            int height = Request.QueryString["height"] == null ? 120 : Convert.ToInt32(Request.QueryString["height"]);
            string imageid = Request.QueryString["imageid"] == null ? "" : Request.QueryString["imageid"].ToString();
            // This default month is replaced by the stored sYearMonth when a row exists, so images
            // from earlier months are found.
            string dt = DateTime.Now.ToString("yyyy-MM");
            StringBuilder strsql = new StringBuilder();
            // Only built here; it runs after the lookup below, because the file name must be read
            // from the row before the row is removed.
            strsql.Append(" delete from FileUplad where iFormid='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "' ");
            #region 基本删除的执行
            try
            {
                sqlHelper sh = new sqlHelper(ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString);
                //查询文件名
                DataTable dtFile = sh.getTableData("select sYearMonth,sFileName from FileUplad where iFormid='" + SqlValue(iformid) + "' and sTableName='" + SqlValue(tablename) + "' and iTableRecNo='" + SqlValue(irecno) + "' and sImageID='" + SqlValue(imageid) + "' ");
                string fname;
                if (dtFile.Rows.Count > 0)
                {
                    //获取文件名
                    fname = dtFile.Rows[0]["sFileName"].ToString();
                    dt = dtFile.Rows[0]["sYearMonth"].ToString();
                }
                else
                {
                    // With no row the file name is empty, so the path ends in the key prefix and
                    // no thumbnail is tried.
                    fname = "";
                }
                string deletePath = Server.MapPath("images");
                string deleteFile = deletePath + "//" + dt + "//" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + fname;
                if (!IsInsideFolder(deletePath, deleteFile))
                {
                    throw new ArgumentException("文件路径不正确");
                }
                // The row is removed before the files; if the row removal throws, the files stay
                // and the alert shows the error.
                sh.commExec(strsql.ToString());//执行删除操作 
                //删除保存的IMG
                if (File.Exists(deleteFile))
                {
                    File.Delete(deleteFile);//删除文件--此处是以文件名存储的，如果改变储存时的格式要同时改变删除格式 
                }
                int filepoint = fname.LastIndexOf(".");
                if (filepoint >= 0)//没有记录或文件名没有扩展名时没有缩略图
                {
                    string newstrname = fname.Substring(0, filepoint);
                    string newfilename = newstrname + "_compress." + fname.Substring(filepoint + 1, fname.Length - filepoint - 1);
                    string deleteCompressFile = deletePath + "//" + dt + "//" + iformid + "_" + tablename + "_" + irecno + "_" + imageid + "_" + newfilename;
                    // Unlike the main file, a thumbnail path outside the folder is skipped
                    // silently instead of throwing.
                    if (IsInsideFolder(deletePath, deleteCompressFile) && File.Exists(deleteCompressFile))
                    {
                        File.Delete(deleteCompressFile);//删除文件--此处是以文件名存储的，如果改变储存时的格式要同时改变删除格式 
                    }
                }
                // Clearing the URL makes the guard at the top stop further deletes until a new
                // image is shown.
                this.Image1.ImageUrl = "";
                ClientScript.RegisterStartupScript(GetType(), "", "<script>alert(\"删除成功！\");</script>");
            }
            catch (Exception ex)
            {
                ClientScript.RegisterStartupScript(GetType(), "", "<script>alert(\"" + ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>");
            }
            #endregion
            // Cleared only when a delete was attempted, whether it succeeded or not.
            this.TextBox1.Text = "";
            this.TextBox2.Text = "";
        }
    }
}

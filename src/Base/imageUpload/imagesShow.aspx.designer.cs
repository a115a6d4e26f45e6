public partial class Base_imageUpload_imagesShow
{
    protected System.Web.UI.WebControls.Image Image1;
    protected System.Web.UI.WebControls.Label labTypeName;
    protected System.Web.UI.WebControls.TextBox TextBox2;
    protected System.Web.UI.WebControls.Label labFileTypeName;
    protected System.Web.UI.WebControls.TextBox TextBox1;
    protected System.Web.UI.WebControls.Button btn;
    protected System.Web.UI.WebControls.Button btnDelete;
    protected System.Web.UI.WebControls.FileUpload FileUpload1;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
}

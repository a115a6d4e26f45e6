<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="imagesShow.aspx.cs" Inherits="Base_imageUpload_imagesShow" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>图片</title>
    <script type="text/javascript">
        //在新窗口中打开显示的图片
        function openImageWindow(img) {
            if (img.getAttribute("src")) {
                window.open(img.src);
            }
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Image ID="Image1" runat="server" />
        <br />
        <asp:Label ID="labTypeName" runat="server" Text="类型："></asp:Label>
        <asp:TextBox ID="TextBox2" runat="server"></asp:TextBox>
        <asp:Label ID="labFileTypeName" runat="server" Text="图片说明："></asp:Label>
        <asp:TextBox ID="TextBox1" runat="server"></asp:TextBox>
        <br />
        <asp:FileUpload ID="FileUpload1" runat="server" />
        <asp:Button ID="btn" runat="server" Text="上传" OnClick="Button1_Click" />
        <asp:Button ID="btnDelete" runat="server" Text="删除" OnClick="btnDelete_Click" />
    </form>
</body>
</html>

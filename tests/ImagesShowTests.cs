/*
 * Drives imagesShow.aspx on a running site over HTTP, covering viewing, edit-mode controls, the
 * getListImage and getListImageN fragments, upload validation, replacing an image and deleting it.
 * Each post first fetches the page so its hidden fields can be replayed in a multipart form, the
 * way a browser submits. Each test works in its own slot, whose imageid ends in the current tick
 * count. Results are read from the attributes of the Image1 tag in the returned HTML, and saved
 * files are checked under the page folder, found by walking up from the test binary.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Xunit;

// 通过 nginx 访问运行中的站点（./test.sh 先启动它），数据由页面自己的上传写入
public class ImagesShowTests
{
    /// <summary>
    /// The PORT variable overrides 8080, and relative page paths resolve under /Base/imageUpload/.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080") + "/Base/imageUpload/") };
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string PageFolder = Path.Combine(Root, "src", "Base", "imageUpload");
    static readonly byte[] Png = File.ReadAllBytes(Path.Combine(Root, "tests", "a.png"));

    /// <summary>
    /// The walk goes up one directory per call until start.sh is found. Without such a directory it
    /// reaches the root, where GetDirectoryName gives null and Path.Combine throws during static
    /// initialisation.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "start.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    // 每次运行用新的 imageid，避免与上次留下的数据冲突
    static string Slot(string name) => "iformid=1&tablename=T&irecno=5&imageid=" + name + DateTime.Now.Ticks;

    static Task<string> Get(string query) => Http.GetStringAsync("imagesShow.aspx?" + query);

    // 像浏览器一样：先 GET 页面取 __VIEWSTATE 等隐藏字段，再以 multipart 提交按钮
    static async Task<string> Post(string query, string button, byte[] file = null, string type = "image/png", string name = "a.png")
    {
        string page = await Get(query);
        var form = new MultipartFormDataContent();
        // Only hidden inputs whose attributes appear in the order type, name, id, value are picked
        // up.
        foreach (Match m in Regex.Matches(page, "type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
            form.Add(new StringContent(m.Groups[2].Value), m.Groups[1].Value);
        form.Add(new StringContent("图片"), "TextBox1");
        // The button's own value is sent under its name so that the server runs that button's
        // click handler.
        form.Add(new StringContent(Regex.Match(page, "name=\"" + button + "\" value=\"([^\"]*)\"").Groups[1].Value), button);
        // With no file, an empty part with an empty file name is sent, as a browser does when
        // nothing is chosen.
        var content = new ByteArrayContent(file ?? Array.Empty<byte>());
        content.Headers.ContentType = new MediaTypeHeaderValue(file == null ? "application/octet-stream" : type);
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"FileUpload1\"", FileName = file == null ? "\"\"" : "\"" + name + "\"" };
        form.Add(content);
        var response = await Http.PostAsync("imagesShow.aspx?" + query, form);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Takes the first img tag with id Image1 and reads one attribute from it; a missing tag or
    /// attribute gives an empty string.
    /// </summary>
    static string Image1(string page, string attribute) => Regex.Match(Regex.Match(page, "<img id=\"Image1\"[^>]*>").Value, " " + attribute + "=\"([^\"]*)\"").Groups[1].Value;

    static async Task<string> Upload(string slot, string name = "a.png")
    {
        string page = await Post(slot + "&usetype=edit", "btn", Png, "image/png", name);
        // The stored path is expected to be images/<current year-month>/ followed by iformid,
        // tablename and irecno (1_T_5_) in the file name.
        Assert.StartsWith("images/" + DateTime.Now.ToString("yyyy-MM") + "/1_T_5_", Image1(page, "src"));
        return page;
    }

    [Fact]
    public async Task PageShowsImage1AndEditControlsOnlyInEdit()
    {
        var response = await Http.GetAsync("imagesShow.aspx?iformid=1&tablename=T&irecno=5&imageid=a&width=200&height=100");
        Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal("utf-8", response.Content.Headers.ContentType.CharSet);
        string view = await response.Content.ReadAsStringAsync();
        Assert.Contains("height:100px;width:200px", Image1(view, "style"));
        Assert.Equal(("5", "T", "1", "openImageWindow(this)"), (Image1(view, "iTableRecNo"), Image1(view, "tablename"), Image1(view, "iformid"), Image1(view, "onclick")));
        string edit = await Get("iformid=1&tablename=T&irecno=5&imageid=a&width=200&height=100&usetype=edit");
        foreach (string control in new[] { "FileUpload1", "btn", "btnDelete" })
        {
            Assert.DoesNotContain("name=\"" + control + "\"", view);
            Assert.Contains("name=\"" + control + "\"", edit);
        }
    }

    [Fact]
    public async Task GetListImageAnswersStoredImageOrNothing()
    {
        string slot = Slot("L");
        Assert.Equal("", await Get(slot + "&otype=getListImage"));
        string src = Image1(await Upload(slot, "R&D.png"), "src");
        Assert.EndsWith("_R&amp;D.png", src);
        // Cuts after the first underscore that follows the imageid value. For example,
        // .../1_T_5_L123_R&amp;D.png gives R&amp;D.png, the file name the list fragment uses as
        // alt text.
        string name = src.Substring(src.IndexOf('_', src.IndexOf(slot.Split('=').Last())) + 1);
        string list = await Get(slot + "&otype=getListImage");
        Assert.Contains("<img alt=\"" + name + "\" width=\"25px\" height=\"25px\" src=\"/Base/imageUpload/" + src + "\"", list);
        string view = await Get(slot);
        Assert.Equal("/Base/imageUpload/" + src, Image1(view, "src"));
        // iRecNo carries the stored row's numeric key, which the replacement test compares.
        Assert.Matches("^[0-9]+$", Image1(view, "iRecNo"));
    }

    [Fact]
    public async Task GetListImageNAnswersIndexedImageOrNothing()
    {
        string slot = Slot("N");
        Assert.Equal("", await Get(slot + "&otype=getListImageN&index=2"));
        string src = Image1(await Upload(slot, "R&D.png"), "src");
        string list = await Get(slot + "&otype=getListImageN&index=2");
        // The source attribute is built from tablename, irecno, imageid and index, joined by
        // underscores.
        Assert.StartsWith("<img source=\"image_T_5_" + slot.Split('=').Last() + "_2\"", list);
        Assert.Contains(" src=\"/Base/imageUpload/" + src + "\" />", list);
    }

    [Fact]
    public async Task UploadSavesImageAndThumbnailAndReplacesTheSlot()
    {
        string slot = Slot("U");
        string first = Image1(await Upload(slot), "src");
        // The thumbnail sits beside the upload, with .png replaced by _compress.png.
        byte[] thumb = File.ReadAllBytes(Path.Combine(PageFolder, Regex.Replace(first, @"\.png$", "_compress.png")));
        Assert.True(File.Exists(Path.Combine(PageFolder, first)));
        // FF D8 is the JPEG start marker, so the thumbnail is JPEG data despite its .png name.
        Assert.Equal((0xFF, 0xD8), (thumb[0], thumb[1]));
        Assert.Equal((100, 50), JpegSize(thumb));
        Assert.Contains("src=\"/Base/imageUpload/" + first + "\"", await Get(slot + "&otype=getListImage"));

        string second = await Upload(slot);
        Assert.NotEqual(first, Image1(second, "src"));
        Assert.Contains("src=\"/Base/imageUpload/" + Image1(second, "src") + "\"", await Get(slot + "&otype=getListImage"));
        // 页面显示第一行；旧行若未删除，显示的会是旧行
        Assert.Equal(Image1(second, "iRecNo"), Image1(await Get(slot), "iRecNo"));
    }

    [Fact]
    public async Task UploadRejectsMissingNonImageAndTooLargeFiles()
    {
        // A filesize of 1 caps uploads at 1M, so 1048577 bytes is one byte over 1024*1024.
        string slot = Slot("C") + "&usetype=edit&filesize=1";
        Assert.Contains("alert('你还没有选择文件')", await Post(slot, "btn"));
        Assert.Contains("alert('文件格式不正确！')", await Post(slot, "btn", Png, "text/plain"));
        Assert.Contains("alert('文件格式不正确！')", await Post(slot, "btn", Png, "image/png", "a.txt"));
        Assert.Contains("alert(\"文件太大，不能超过1M\")", await Post(slot, "btn", new byte[1048577]));
        // No rejected post may leave a stored row for the slot.
        Assert.Equal("", await Get(slot + "&otype=getListImage"));
    }

    [Fact]
    public async Task DeleteRemovesRowAndBothFiles()
    {
        string slot = Slot("D");
        string src = Image1(await Upload(slot), "src");
        Assert.Contains("alert(\"删除成功！\")", await Post(slot + "&usetype=edit", "btnDelete"));
        Assert.False(File.Exists(Path.Combine(PageFolder, src)));
        Assert.False(File.Exists(Path.Combine(PageFolder, src.Replace(".png", "_compress.png"))));
        Assert.Equal("", await Get(slot + "&otype=getListImage"));
    }

    // JPEG 的宽高在 SOF0 到 SOF2 段中
    static (int, int) JpegSize(byte[] b)
    {
        // Starts after the two-byte start marker and jumps each segment by its 2-byte marker plus
        // its big-endian length; a length of 0x0011 moves i by 19. A frame segment holds the
        // height at +5 and the width at +7.
        for (int i = 2; i + 8 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            if (b[i + 1] >= 0xC0 && b[i + 1] <= 0xC2)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        // No frame segment before the end of the data gives (0, 0).
        return (0, 0);
    }
}

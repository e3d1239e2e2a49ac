using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CalmeNix.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void LoadShowsNotesAndTheirVersionOrNAWithAnError()
        {
            Ui.EnterTempFolder();
            File.WriteAllText("release_notes.txt", "CalmeNix v2.10.15\n- faster downloads\n");
            List<string> boxes = Ui.AnswerBoxes(caption => DialogResult.OK);
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.Equal("CalmeNix v2.10.15\n- faster downloads\n", Ui.Control<RichTextBox>(form, "richTextBox1").Text);
                Assert.Equal("v2.10.15", Ui.Control<TextBox>(form, "tb_version_cur").Text);
                Assert.Empty(boxes);

                File.WriteAllText("release_notes.txt", "Fixes only");
                form.FetchNewVersion();
                Assert.Equal("N/A", Ui.Control<TextBox>(form, "tb_version_cur").Text);
                Assert.Equal(new[] { "错误" }, boxes);
            }
        }
    }
}

/*
 * Checks the launcher form's layout at two window sizes, 940x740 and 780x680. At each size it
 * walks every nested control and fails a button whose bounds are cut off by the form or its
 * parent, and a label whose preferred height at its current width exceeds its height. It saves a
 * screenshot per size, then writes UI-TEST.json and returns 0 only when nothing failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

internal class LauncherUiTests {
    /// <summary>
    /// Yields every descendant control depth-first, each parent before its children, using a
    /// recursive iterator.
    /// </summary>
    static IEnumerable<Control> All(Control c){
        foreach (Control x in c.Controls) {
            yield return x;
            foreach (Control y in All(x)) yield return y;
        }
    }
    public static int Run(Form form) {
        List<string> passed=new List<string>(),failures=new List<string>();
        // Pumps pending window messages so the form is created and laid out before any bounds are
        // measured.
        form.Show(); Application.DoEvents();
        foreach (Size size in new Size[]{new Size(940,740),new Size(780,680)}) {
            form.Size=size; form.PerformLayout(); Application.DoEvents();
            foreach (Button b in All(form).OfType<Button>()) {
                // Maps the button's client area to the form's client coordinates by going through
                // screen coordinates, which also works for buttons nested inside panels.
                Rectangle r=form.RectangleToClient(b.RectangleToScreen(b.ClientRectangle));
                // Checks both the form and the immediate parent, since a button can be inside the
                // window yet still cut off by a smaller containing panel.
                bool visible = form.ClientRectangle.Contains(r) && b.Parent.ClientRectangle.Contains(b.Bounds);
                if(visible) passed.Add(size.Width+":"+b.Text); else failures.Add(size.Width+":"+b.Text+" clipped "+b.Bounds);
            }
            foreach (Label l in All(form).OfType<Label>()) {
                // Asks for the label's preferred size at its current width; a taller result means
                // the wrapped text would not fit.
                Size preferred=l.GetPreferredSize(new Size(l.ClientSize.Width,0));
                if(preferred.Height>l.ClientSize.Height) failures.Add(size.Width+":label clipped "+l.Text); else passed.Add(size.Width+":label readable");
            }
            using (Bitmap image=new Bitmap(form.Width,form.Height)) { form.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size)); image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"UI-"+size.Width+".png")); }
        }
        form.Close();
        var report=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {passed=passed.ToArray(),failures=failures.ToArray(),note="Actual native WinForms layout/draw at 940x740 and minimum780x680; no game launch."});
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"UI-TEST.json"),report);
        return failures.Count==0?0:1;
    }
}

// Demo game for the stand-in server: proves the launcher started it.
// Writes ran.txt next to itself (time, arguments, working folder), then shows a small window
// for three seconds when a display is there.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(dir, "ran.txt"),
            DateTime.Now.ToString("s") + " args=[" + string.Join(" ", args) + "] cwd=" + Environment.CurrentDirectory + Environment.NewLine);
        try
        {
            var form = new Form { Text = "Nebula Drift", Width = 360, Height = 140, BackColor = Color.FromArgb(20, 24, 48) };
            form.Controls.Add(new Label { Text = "Nebula Drift запущена!", ForeColor = Color.Gold, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Sans", 14f) });
            var timer = new Timer { Interval = 3000 };
            timer.Tick += delegate { form.Close(); };
            timer.Start();
            Application.Run(form);
        }
        catch
        {
        }
    }
}

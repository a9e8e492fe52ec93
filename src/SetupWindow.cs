/*
 * Runs a one-window setup flow: it asks Downloader for the release details, then reuses a verified
 * package or resumes a partial file and checks its hash. After that it either unpacks a portable
 * zip and launches the game, or runs the downloaded installer and waits for it. Blocking work runs
 * through Task.Run, and labels and controls are only touched after each await, back on the UI
 * thread. The download worker only writes the shared byte counters, and a 250 ms UI timer reads
 * them to redraw the bar, sizes and speed. Result starts at 1 and becomes 0 only when the game is
 * launched or the installer exits with 0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoMex.WebSetup {
internal sealed class SetupWindow : Form {
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly Label speed = new Label();
    private readonly Panel bar = new Panel();
    private readonly Panel fill = new Panel();
    private readonly Button retry = new Button();
    private readonly Button cancelButton = new Button();
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly SpeedMeter meter = new SpeedMeter();
    private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 250 };
    /// <summary>
    /// done and total are written from the download callback on a worker thread and read by the UI
    /// timer, so every access goes through Interlocked.
    /// </summary>
    private long done;
    private long total;
    private bool downloading;
    /// <summary>
    /// running stops Run from overlapping itself, because both Shown and the Retry button start it.
    /// </summary>
    private bool running;
    /// <summary>
    /// Once installStarted is true, errors are reported as installation failures rather than as
    /// connection problems.
    /// </summary>
    private bool installStarted;
    internal int Result = 1;

    /// <summary>
    /// When previewFile is given, the window shows sample progress, saves a screenshot to that path
    /// and closes without downloading anything.
    /// </summary>
    public SetupWindow(string previewFile = null) {
        Text = "RenvoMex Setup";
        BackColor = Color.FromArgb(16, 18, 21);
        ForeColor = Color.FromArgb(225, 222, 215);
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;               /* screen DPI */
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(620, 300);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch(Exception) {}

        Controls.Add(new Panel { BackColor = Color.FromArgb(168,36,42), Location = new Point(0,0), Size = new Size(620,4) });
        Controls.Add(new Label { Text = "RENVOMEX", Font = new Font("Segoe UI", 23F, FontStyle.Bold), ForeColor = Color.FromArgb(235,229,214), Location = new Point(32,29), Size = new Size(555,48) });
        Controls.Add(new Label { Text = "SETUP", ForeColor = Color.FromArgb(150,147,141), Location = new Point(35,85), Size = new Size(550,25), Font = new Font("Segoe UI", 9F) });
        status.Text = "Connecting to downloads.example…";
        status.Location = new Point(35,128); status.Size = new Size(550,30);
        Controls.Add(status);
        bar.Location = new Point(35,165); bar.Size = new Size(550,12); bar.BackColor = Color.FromArgb(43,44,47);
        fill.BackColor = Color.FromArgb(168,36,42); fill.Size = new Size(0,12); bar.Controls.Add(fill); Controls.Add(bar);
        detail.Location = new Point(35,187); detail.Size = new Size(330,50); detail.ForeColor = Color.FromArgb(150,147,141); detail.Font = new Font("Segoe UI", 9F);
        Controls.Add(detail);
        speed.Location = new Point(365,187); speed.Size = new Size(220,25); speed.TextAlign = ContentAlignment.TopRight;
        speed.ForeColor = Color.FromArgb(233,112,118); speed.Font = new Font("Segoe UI", 9F);
        Controls.Add(speed);
        StyleButton(retry, "Retry", 350); retry.Visible = false; retry.Click += async (s,e)=>await Run(); Controls.Add(retry);
        StyleButton(cancelButton, "Cancel", 470); cancelButton.BackColor = Color.FromArgb(43,44,47); cancelButton.Click += (s,e)=>Close(); Controls.Add(cancelButton);
        ticker.Tick += (s,e)=>Render();
        if(previewFile != null) Shown += (s,e)=>SavePreview(previewFile); else Shown += async (s,e)=>await Run();
        // Closing cancels the shared token, which stops any running download or hash; Run's catch
        // then returns quietly because cancellation was requested.
        FormClosing += (s,e)=>{cancel.Cancel(); ticker.Stop();};
    }
    private static void StyleButton(Button button, string text, int x) {
        button.Text = text; button.Location = new Point(x,247); button.Size = new Size(115,33);
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = Color.FromArgb(113,26,31); button.ForeColor = Color.FromArgb(235,229,214);
    }
    private void SavePreview(string file) {
        status.Text = "Downloading RenvoMex…"; fill.Width = bar.Width*52/100; detail.Text = "120.4 / 231.5 MB  ·  52%"; speed.Text = "8.4 MB/s  ·  14 s left";
        // Close is posted with BeginInvoke so the window closes only after the Shown handler has
        // finished.
        using(Bitmap image = new Bitmap(Width,Height)) { DrawToBitmap(image,new Rectangle(0,0,Width,Height)); image.Save(Path.GetFullPath(file)); }
        BeginInvoke(new Action(Close));
    }
    /// <summary>
    /// Invariant culture keeps a dot as the separator on every locale; for example, 126248550 bytes
    /// shows as 120.4.
    /// </summary>
    private static string Mb(long bytes) { return (bytes/1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
    private void Render() {
        long current=Interlocked.Read(ref done), max=Interlocked.Read(ref total);
        // The ratio is capped at 1.0 so the fill never passes the bar: 120 of 240 MB gives 275 of
        // 550 pixels. This step runs even when not downloading, so the final Render calls still
        // draw the bar.
        if(max>0) fill.Width=(int)(bar.Width*Math.Min(1.0,current/(double)max));
        if(!downloading) return;
        meter.Sample(current);
        // The percentage uses integer division with a divisor of at least 1, so a zero total
        // cannot divide by zero.
        detail.Text = Mb(current)+" / "+Mb(max)+" MB  ·  "+(current*100/Math.Max(1L,max))+"%";
        // Time left is the remaining bytes divided by the current rate; NaN is passed when the
        // rate is zero.
        speed.Text = meter.HasRate ? SpeedMeter.Speed(meter.BytesPerSecond)+"  ·  "+SpeedMeter.Eta(meter.BytesPerSecond>0 ? (max-current)/meter.BytesPerSecond : double.NaN) : "";
    }
    private async Task Run() {
        if(running) return; running=true; installStarted=false; retry.Visible=false; speed.Text=""; detail.Text="";
        CancellationToken stop=cancel.Token; bool discarded=false;
        try {
            status.Text="Connecting to downloads.example…";
            var release=await Task.Run(()=>Downloader.FetchRelease(stop));
            // An already unpacked portable release skips the download and goes straight to
            // launching.
            if(release.IsPortableZip&&File.Exists(Path.Combine(PortableInstall.Folder,release.MainExe))) {
                await Finish(Path.Combine(PortableInstall.Folder,release.MainExe));
                return;
            }
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenvoMex-WebSetup");
            Directory.CreateDirectory(folder); string final=Path.Combine(folder,release.FileName), partial=final+".partial"; Interlocked.Exchange(ref total,release.Bytes);
            // An existing package is reused only when both its size and its hash match; otherwise
            // it is deleted and the download resumes from the .partial file.
            if(!(File.Exists(final)&&new FileInfo(final).Length==release.Bytes&&await Task.Run(()=>Downloader.Sha256(final,stop))==release.Sha256)) {
                if(File.Exists(final)) File.Delete(final);
                // The resume offset is capped at the release size, and the meter starts from it so
                // the speed counts only new bytes.
                status.Text="Downloading RenvoMex…"; Interlocked.Exchange(ref done,File.Exists(partial)?Math.Min(new FileInfo(partial).Length,release.Bytes):0); meter.Reset(Interlocked.Read(ref done)); downloading=true; ticker.Start();
                // The timer stops first, and one last Render draws the final counter before the
                // labels change.
                await Task.Run(()=>Downloader.Download(release,partial,(d,t)=>Interlocked.Exchange(ref done,d),stop)); downloading=false; ticker.Stop(); Render(); speed.Text=""; status.Text="Verifying the download…"; detail.Text="";
                // A hash mismatch deletes the partial file, so Retry starts from zero instead of
                // resuming bad bytes.
                if(await Task.Run(()=>Downloader.Sha256(partial,stop))!=release.Sha256) { File.Delete(partial); discarded=true; throw new InvalidDataException("The downloaded file is damaged. Please retry."); }
                // The file is renamed only after it is verified, so the final name always holds a
                // checked package.
                File.Move(partial,final);
            }
            // Cancel is disabled once installing begins, because the install calls below take no
            // cancellation token.
            Interlocked.Exchange(ref done,release.Bytes); Render(); status.Text="Installing RenvoMex…"; detail.Text="The game starts automatically when installation finishes."; cancelButton.Enabled=false; installStarted=true;
            if(release.IsPortableZip) {
                string executable=await Task.Run(()=>PortableInstall.Install(final,release));
                try { File.Delete(final); } catch(Exception) {}
                await Finish(executable);
            } else {
                // The window hides while the installer runs, and its exit code becomes Result. The
                // package is deleted either way, so a rerun downloads it again.
                using(Process process=Process.Start(new ProcessStartInfo(final){UseShellExecute=false,WorkingDirectory=folder})) { Hide(); await Task.Run(()=>process.WaitForExit()); Result=process.ExitCode; } try { File.Delete(final); } catch(Exception) {} if(Result==0) {Close(); return;}
                Show(); cancelButton.Enabled=true; status.Text="Installation did not finish."; detail.Text="Run the setup again, or ask for help on Discord."; retry.Visible=true;
            }
        } catch(Exception error) {
            // Cancellation or a disposed window ends quietly; any other error shows the window
            // again with a message chosen by error type and installStarted, and says whether the
            // downloaded data was kept.
            downloading=false; ticker.Stop(); if(stop.IsCancellationRequested || IsDisposed) return;
            if(!Visible) Show(); cancelButton.Enabled=true; speed.Text=""; status.Text=error is InvalidDataException ? error.Message : installStarted ? "Installation failed: "+error.Message : "Download failed. Check your connection and retry.";
            detail.Text = discarded ? "Retry downloads it again from the start." : "Downloaded data is kept; Retry continues where it stopped."; retry.Visible=true;
        } finally { running=false; }
    }

    /// <summary>
    /// A failure to create shortcuts is ignored so that the game still starts. The game is started
    /// without waiting for it, and setup closes with Result 0.
    /// </summary>
    private async Task Finish(string exe) {
        installStarted=true; status.Text="Starting RenvoMex…"; detail.Text="";
        await Task.Run(()=>{try{PortableInstall.Shortcuts(exe);}catch(Exception) {}});
        using(Process process=Process.Start(new ProcessStartInfo(exe){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)})) {}
        Result=0; Close();
    }
}
}

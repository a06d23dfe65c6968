using JalleDex.Orchestration;

namespace JalleDex.Host;

// The question put before a fight or a write-back: what it is, and the two answers. Yes is OK, No is Cancel.
internal sealed class BattlePreviewForm : Form
{
    internal BattlePreviewForm(BattlePreview preview)
    {
        Text = preview.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        layout.Controls.Add(new Label { Text = preview.Headline, AutoSize = true, MaximumSize = new Size(520, 0), Font = new Font(Font, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = preview.Body, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 8, 0, 12) });
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        var no = new Button { Text = preview.No, DialogResult = DialogResult.Cancel, AutoSize = true };
        var yes = new Button { Text = preview.Yes, DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.Add(no);
        buttons.Controls.Add(yes);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = yes;
        CancelButton = no;
    }
}

using System.Drawing;
using System.Windows.Forms;
using Bratadex.Design;

namespace Bratadex;

/// <summary>
/// The control that fills the window: it lays out each View with Scene.Build in 96-DPI design units,
/// draws the nodes with PaintScene, keeps the sign-in text boxes over their input nodes and turns a
/// click on an enabled node into an Action with that node's Id.
/// </summary>
internal sealed class Surface : Control
{
    public readonly TextBox Username = new(), Password = new() { UseSystemPasswordChar = true }, Code = new();
    public event Action<string>? Action;
    Design.View view = new();
    List<Node> nodes = [];
    float scale = 1;

    public Surface()
    {
        Dock = DockStyle.Fill;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        foreach (var box in new[] { Username, Password, Code })
        {
            box.BorderStyle = BorderStyle.None; box.BackColor = PaintScene.ColorOf(Scene.Card); box.ForeColor = PaintScene.ColorOf(Scene.White); box.Visible = false;
            Controls.Add(box);
        }
    }

    public void Apply(Design.View value) { view = value; Build(); }

    void Build()
    {
        nodes = Scene.Build(view, Width / scale, Height / scale);
        foreach (var (box, id) in new[] { (Username, "username"), (Password, "password"), (Code, "code") })
        {
            var node = nodes.FirstOrDefault(n => n.Kind == "input" && n.Id == id);
            box.Visible = node is not null;
            if (node is null) continue;
            if (box.Font.Size != node.Size * scale) box.Font = new Font(PaintScene.Face, node.Size * scale, GraphicsUnit.Pixel);
            box.Width = (int)((node.W - 28) * scale);
            box.Location = new((int)((node.X + 14) * scale), (int)((node.Y + node.H / 2) * scale - box.Height / 2f));
        }
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var graphics = CreateGraphics();
        scale = graphics.DpiX / 96f;
        Build();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Build(); }

    protected override void OnPaint(PaintEventArgs e) => PaintScene.Draw(e.Graphics, nodes, scale);

    /// <summary>
    /// Only the topmost node with an Id counts, so a disabled one swallows the click.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        var node = nodes.LastOrDefault(n => n.Id.Length > 0 && new RectangleF(n.X, n.Y, n.W, n.H).Contains(e.X / scale, e.Y / scale));
        if (node is { Enabled: true }) Action?.Invoke(node.Id);
    }
}

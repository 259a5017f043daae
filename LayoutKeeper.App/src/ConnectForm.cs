using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Asks how to connect to another PC: the tool, and the address or ID the tool reaches
/// it by. <see cref="Choice"/> holds the answer once OK is clicked.</summary>
internal sealed class ConnectForm : SmallDialog
{
    private readonly ThemedCombo _tool = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox _address = new() { Width = 260 };
    private readonly IReadOnlyList<ConnectTool> _tools = RemoteConnect.Available();

    public ConnectForm(string pcName, ConnectChoice? current) : base(L.T("Connect to {0}", pcName))
    {
        AddText(L.T("How do you reach {0}?", pcName));
        foreach (var tool in _tools)
            _tool.Items.Add(tool switch
            {
                ConnectTool.WindowsRemoteDesktop => L.T("Remote Desktop"),
                ConnectTool.RustDesk => "RustDesk",
                _ => RemoteDesktop.Name,
            });
        _tool.SelectedIndex = current is not null && _tools.Contains(current.Tool) ? _tools.ToList().IndexOf(current.Tool) : 0;
        _tool.AccessibleName = L.T("Tool");
        Body.Controls.Add(_tool);
        AddText(L.T("Its name, address or ID:"), soft: true);
        _address.Text = current?.Address ?? "";
        _address.AccessibleName = L.T("Address");
        Body.Controls.Add(_address);
        var ok = AddButton(L.T("OK"), primary: true);
        ok.Click += (_, _) =>
        {
            Choice = new ConnectChoice(_tools[_tool.SelectedIndex], _address.Text.Trim());
            DialogResult = DialogResult.OK;
        };
        AcceptButton = ok;
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        Finish();
    }

    /// <summary>The tool and address chosen, or null until OK.</summary>
    public ConnectChoice? Choice { get; private set; }
}

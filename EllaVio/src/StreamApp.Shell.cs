/*
 * Builds the main window in code: a fixed left navigation rail and a right workspace with a
 * breadcrumb bar, a status line and a scrolling page body. Page builders call PageHeading, Card
 * and Field to add content to the body. SelectNav restyles every registered nav button, and
 * UpdateConnectionBadge reflects the OBS connection state. BuildShell must run before SelectNav,
 * because the buttons it walks are registered while the rail is built.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

public partial class StreamApp : Window
{
    private void BuildShell()
    {
        // Column 0 is fixed at 210 pixels for the rail, and column 1 takes the remaining width for
        // the workspace.
        var shell=new Grid(); shell.ColumnDefinitions.Add(new(){Width=new(210)}); shell.ColumnDefinitions.Add(new()); Content=shell;
        var nav=new DockPanel{Margin=new(0)};
        var rail=new Border{Background=RaisedSurface("#1B2030","#10131C"),BorderBrush=B("#393246"),BorderThickness=new(0,0,1,0),Child=nav};
        shell.Children.Add(rail);
        var brand=new StackPanel{Margin=new(22,28,18,30)}; DockPanel.SetDock(brand,Dock.Top); nav.Children.Add(brand);
        var logo=new StackPanel{Orientation=Orientation.Horizontal}; logo.Children.Add(new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory,"ixdezo-symbol.png"))),Width=38,Height=35,Margin=new(0,0,8,0)});
        logo.Children.Add(new TextBlock{Text="Órbita",FontSize=27,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White}); brand.Children.Add(logo);
        brand.Children.Add(new TextBlock{Tag="UserText",Text="STREAM",Foreground=B("#B18CEB"),FontSize=11,FontWeight=FontWeights.SemiBold,Margin=new(48,2,0,0)});
        var foot=new StackPanel{Margin=new(20,20,20,22)}; DockPanel.SetDock(foot,Dock.Bottom); nav.Children.Add(foot);
        foot.Children.Add(new Border{Height=1,Background=B("#2B2638"),Margin=new(0,0,0,18)});
        connectionBadge.Text="○  Sin conexión";connectionBadge.Foreground=B("#9992AA");
        foot.Children.Add(connectionBadge);
        foot.Children.Add(new TextBlock{Text="Estudio de transmisión",FontSize=11,Foreground=B("#6E7085"),Margin=new(0,12,0,0)});
        var navPanel=new StackPanel{Margin=new(12,0,12,0)};
        // The ScrollViewer is added after the Top brand and the Bottom footer, so as the
        // DockPanel's last child it fills the space left between them.
        nav.Children.Add(new ScrollViewer{Content=navPanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        navPanel.Children.Add(new TextBlock{Text="TU ESTUDIO",FontSize=10,Foreground=B("#77738B"),Margin=new(12,0,0,14)});
        var links=new (string key,string glyph,string label,Action action)[]{("Inicio","🏠","Inicio",HomePage),("Mesas del stream","🎥","Mesas del stream",TablesWorkspacePage),("Torneos","🏆","Torneos",SchedulePage),("Capturas","📸","Capturas y videos",CapturesPage),("Sonidos","🔊","Sonidos",ShowSoundboard)};
        // Each WorkspaceNavButton call records its button in navButtons under the link key, which
        // SelectNav later matches against the parent page name.
        foreach(var l in links)navPanel.Children.Add(WorkspaceNavButton(l.key,l.glyph,l.label,l.action));
        foot.Children.Insert(0,WorkspaceNavButton("Manual de uso","❓","Ayuda",HelpWorkspacePage,true));
        // Both buttons are inserted at index 0, so "Ajustes" ends up first and "Ayuda" second,
        // both above the divider and the connection badge.
        foot.Children.Insert(0,WorkspaceNavButton("Ajustes","⚙️","Ajustes",AppSettingsPage,true));

        var workspace=new DockPanel{};Grid.SetColumn(workspace,1);shell.Children.Add(workspace);
        var top=new DockPanel{Margin=new(28,21,28,18)}; DockPanel.SetDock(top,Dock.Top); workspace.Children.Add(top);
        breadcrumb.Text="ESTUDIO / MESAS Y OBS"; top.Children.Add(breadcrumb);
        var bottom=new Border{Background=B("#16131F"),BorderBrush=B("#2D253B"),BorderThickness=new(0,1,0,0),Margin=new(0)}; DockPanel.SetDock(bottom,Dock.Bottom);
        feedback.FontSize=12;feedback.Foreground=B("#B9ABC9");feedback.Margin=new(28,12,28,12);feedback.Text="Listo para preparar tu transmisión.";bottom.Child=feedback;workspace.Children.Add(bottom);
        // This is added last so it fills the space between the top breadcrumb bar and the bottom
        // feedback bar.
        workspace.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        // The native handle only exists after SourceInitialized, so the window calls wait for that
        // event; any exception from them is swallowed and the window still opens.
        var helper=new System.Windows.Interop.WindowInteropHelper(this);SourceInitialized+=(_,_)=>{try{SetWindowDisplayAffinity(helper.Handle,0x11);Native.DarkCaption(helper.Handle);}catch{}};
    }
    private Button WorkspaceNavButton(string key,string emoji,string label,Action action,bool compact=false)
    {
        StackPanel content=new() { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = emoji, FontSize = compact ? 18 : 20, Width = 27, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontFamily = new FontFamily("Segoe UI Emoji") });
        content.Children.Add(new TextBlock { Text = label, Width = compact ? 100 : 126, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        // Compact buttons are 38 pixels tall and regular ones 48. A second button with the same
        // key replaces the first in navButtons.
        var b=Btn(label,action);b.Content=content;b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Height=compact?38:48;b.MinHeight=b.Height;b.Margin=new(0,0,0,8);b.Padding=new(10,8,10,8);navButtons[key]=b;
        AutomationProperties.SetName(b, label);
        return b;
    }
    private void SelectNav(string name)
    {
        // Any page other than "Sonidos" hides the soundboard before the active page is recorded.
        if(name!="Sonidos") HideSoundboard();activePage=name;
        // When the parent equals the page, this gives "ESTUDIO  /  " plus the parent's label. For
        // a sub-page it also appends "  /  " plus the page name in upper case.
        breadcrumb.Text="ESTUDIO  /  "+NavigationLabel(ParentNavigation(name)).ToUpperInvariant()+(ParentNavigation(name)!=name?"  /  "+name.ToUpperInvariant():"");
        foreach(var item in navButtons)
        {
            // Only the button whose key equals the parent navigation of the page is highlighted,
            // so sub-pages light up their parent entry.
            var current=item.Key==ParentNavigation(name);
            item.Value.Background=current?RaisedSurface("#563B7E","#322440"):RaisedSurface("#1B2030","#141824");
            item.Value.BorderBrush=B(current?"#7956B3":"#10141D");
            item.Value.Foreground=B(current?"#F7F0FF":"#ABA3BB");
            item.Value.FontWeight=current?FontWeights.SemiBold:FontWeights.Normal;
            AutomationProperties.SetHelpText(item.Value, current ? "Sección seleccionada" : "Ir a " + item.Key);
        }
    }
    private void PageHeading(string title,string description)
    {
        body.Children.Add(new TextBlock{Text=title,FontSize=30,FontWeight=FontWeights.SemiBold,Foreground=B("#EBDFFF"),Margin=new(0,0,0,8)});
        body.Children.Add(new TextBlock{Text=description,FontSize=13,Foreground=B("#A99BBB"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,25),MaxWidth=900,HorizontalAlignment=HorizontalAlignment.Left});
        // Every page that uses this heading also gets the workspace navigation added straight
        // after the description.
        AddWorkspaceNavigation();
    }
    private Border Card(string title,string description,UIElement content)
    {
        var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,FontSize=17,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,7),Foreground=B("#E9DFF8")});
        // An empty description adds no text block. A null description throws here, because Length
        // is read without a null check.
        if(description.Length> 0)panel.Children.Add(new TextBlock{Text=description,FontSize=12,Foreground=B("#A89CB7"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,18)});
        panel.Children.Add(content);
        return new Border{Background=RaisedSurface("#262033","#181622"),BorderBrush=RaisedSurface("#655277","#302839"),BorderThickness=new(1),CornerRadius=new(16),Padding=new(22),Margin=new(0,0,0,20),Child=panel,Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,BlurRadius=14,ShadowDepth=4,Opacity=.24}};
    }
    private UIElement Field(string label,UIElement control)
    {
        Detach(control);var p=new StackPanel{Margin=new(0,0,0,16)};p.Children.Add(new TextBlock{Text=label,FontSize=11,Foreground=B("#BAABCD"),Margin=new(0,0,0,8)});p.Children.Add(control);return p;
    }
    private void UpdateConnectionBadge()
    {
        var connected = obs?.Connected == true;
        // On disconnect the live handle is cleared and the live frame is closed. The strip
        // highlights and setup-finish state are refreshed on every call, connected or not.
        connectionBadge.Text=(connected?"●  ":"○  ")+(connected?(settings.Provider+" conectado"):"Sin conexión");connectionBadge.Foreground=B(connected?"#60D7AF":"#9992AA");if(!connected){liveHandle=IntPtr.Zero;CloseLiveFrame();}UpdateStripHighlights();UpdateSetupFinishState();
    }

    private Border PasswordInput()
    {
        // The frame is built once and cached, so the focus handlers below attach only once, and
        // the same Border instance is returned on each call.
        if(passwordInputFrame!=null)return passwordInputFrame;
        passwordInputFrame = new Border { Child=password, Background=B("#1A2030"), BorderBrush=B("#42394F"), BorderThickness=new(1), CornerRadius=new(9), Height=42 };
        password.ToolTip="Escribí o pegá la contraseña del servidor WebSocket de OBS";
        // The border colour changes on keyboard focus and goes back to the resting colour when
        // focus leaves.
        password.GotKeyboardFocus += (_,_)=>passwordInputFrame.BorderBrush=B("#AA8DF0");
        password.LostKeyboardFocus += (_,_)=>passwordInputFrame.BorderBrush=B("#42394F");
        return passwordInputFrame;
    }
}

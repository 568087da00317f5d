/*
 * Builds the stream preview panels and manages the small overlay windows attached to detected
 * poker tables. BuildSessionPreview reads the shared settings and a SessionSummary to lay out a
 * summary card, a schedule card and optionally the final table, with phase choosing which of these
 * is shown. StartTableOverlays drives two timers: one rescans table windows at most every two
 * seconds and resyncs overlays on every tick, the other polls the broadcast. Overlay, TableButton
 * and AttachOverlay create the overlay windows, their buttons and their native window styles.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

public partial class StreamApp : Window
{
    private UIElement BuildSessionPreview(int phase=-1)
    {
        // Phase 2 shows only the final table, or a message when none applies; -1 shows every card,
        // and 0 or 1 shows only the summary card or only the schedule card.
        if(phase==2)
        {
            // A final table counts only if it is enabled, belongs to the current session and has
            // at least one prize.
            if(settings.FinalTableEnabled && settings.FinalTableSession==settings.CurrentSessionId && settings.FinalTablePrizes.Count>0)
                return BuildFinalTablePreview();
            return T("No hay una mesa final activa para esta sesión.",14);
        }
        var panel=new StackPanel();
        var summary=SessionSummary.Calculate(settings);
        var summaryCard=new StackPanel();
        var header=new DockPanel{Margin=new Thickness(0,0,0,16)};
        header.Children.Add(new TextBlock{Text="SESIÓN ACTUAL",FontSize=24,FontWeight=FontWeights.Bold,Foreground=B("#E9E9EF")});
        // The time is taken when the panel is built, so it shows the last rebuild.
        header.Children.Add(new TextBlock{Text="act. "+DateTime.Now.ToString("HH:mm"),Foreground=B("#9295A1"),FontSize=17,HorizontalAlignment=HorizontalAlignment.Right});
        header.Children.Add(new TextBlock{Text="Órbita Stream",FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=B("#C9AFFF"),HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(12,0,0,0)});
        summaryCard.Children.Add(header);
        var deck=new UniformGrid{Columns=3};
        (string,string,string)[] cards=[("TORNEOS",summary.Tournaments.ToString(),"#E9E9EF"),
            ("ITM",summary.Itm==null?"—":$"{summary.Itm:0.0}%","#F6BC00"),
            (summary.Partial?"ROI PARCIAL":"ROI",summary.Roi==null?"—":$"{(summary.Roi>=0?"+":"")}{summary.Roi:0.0}%",summary.Net>=0?"#26C66B":"#ED575B"),
            ("INVERTIDO",Dollars(summary.Invested),"#E9E9EF"),("MEJOR COBRO",Dollars(summary.BestCash),"#F6BC00"),
            (summary.Partial?"NETO PARCIAL":"NETO",(summary.Net>=0?"+":"")+Dollars(summary.Net),summary.Net>=0?"#26C66B":"#ED575B")];
        foreach(var card in cards)
        {
            var box=new StackPanel();
            box.Children.Add(new TextBlock{Text=card.Item1,FontSize=13,Foreground=B("#9295A1"),FontWeight=FontWeights.SemiBold});
            box.Children.Add(new TextBlock{Text=card.Item2,FontSize=27,Foreground=B(card.Item3),FontWeight=FontWeights.Bold,Margin=new Thickness(0,5,0,0)});
            deck.Children.Add(new Border{Background=B("#191D20"),CornerRadius=new CornerRadius(13),Padding=new Thickness(16),Margin=new Thickness(0,0,9,9),Child=box});
        }
        summaryCard.Children.Add(deck);
        var curve=summary.Curve.ToList();
        // An empty curve becomes [0] and a one-point curve gets a 0 appended, so Min/Max never see
        // an empty list and there are two points to draw when there was data.
        if(curve.Count<2)curve.Add(0);
        decimal min=curve.Min(),max=curve.Max();
        // A flat curve would divide by zero, so range becomes 1 and every point lands at the
        // bottom.
        var range=max-min;if(range==0)range=1;
        var geo=new PathFigure{StartPoint=new Point(0,64-(double)((curve[0]-min)/range)*54)};
        // Points span x 0–800 and y from 64 (min) to 10 (max); e.g. curve [0,10,5] gives (0,64),
        // (400,10), (800,37). Stretch.Fill then rescales this to the 70-pixel height.
        for(int i=1;i<curve.Count;i++)geo.Segments.Add(new LineSegment(new Point(i*800.0/(curve.Count-1),64-(double)((curve[i]-min)/range)*54),true));
        var stroke=new Path{Data=new PathGeometry(new[]{geo}),Stroke=B("#26C66B"),StrokeThickness=3,Height=70,Stretch=Stretch.Fill,Margin=new Thickness(0,16,0,0)};
        summaryCard.Children.Add(stroke);
        panel.Children.Add(new Border{Background=B("#0C0F12"),CornerRadius=new CornerRadius(20),Padding=new Thickness(22),Child=summaryCard,Margin=new Thickness(0,0,0,16)});
        var scheduleCard=new StackPanel();
        scheduleCard.Children.Add(new TextBlock{Text="Órbita Stream",FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=B("#C9AFFF"),HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,0,0,8)});
        scheduleCard.Children.Add(new TextBlock{Text="GRILLA DE LA SESIÓN",FontSize=23,FontWeight=FontWeights.Bold,Foreground=B("#E9E9EF"),Margin=new Thickness(0,0,0,16)});
        var sessionTournaments=settings.Tournaments.Where(t=>t.SessionId==settings.CurrentSessionId).ToList();
        // Only these four status strings are counted, so any other status appears in the list but
        // in none of the totals.
        scheduleCard.Children.Add(new TextBlock{Text=$"{sessionTournaments.Count(t=>t.Status=="Jugando")} jugando · {sessionTournaments.Count(t=>t.Status=="Por abrir")} por abrir · {sessionTournaments.Count(t=>t.Status=="Cobré")} cobrados · {sessionTournaments.Count(t=>t.Status=="Afuera")} afuera",Foreground=B("#9295A1"),FontSize=14,Margin=new Thickness(0,0,0,10)});
        // Rows are ordered by StateRank of the status, then by date, then by time.
        foreach(var item in settings.Tournaments.Where(t=>t.SessionId==settings.CurrentSessionId).OrderBy(t=>StateRank(t.Status)).ThenBy(t=>t.Date).ThenBy(t=>t.Time))
        {
            var grid=new Grid{Margin=new Thickness(0,8,0,8)};
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(60)});
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(70)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(170)});
            // Column widths are 60, flexible, 70 and 170; a missing time shows a dash.
            var time=new TextBlock{Text=string.IsNullOrEmpty(item.Time)?"—":item.Time,Foreground=B("#9295A1"),VerticalAlignment=VerticalAlignment.Center};grid.Children.Add(time);
            var name=new TextBlock{Text=item.Name,FontWeight=FontWeights.SemiBold,Foreground=B(item.Status=="Afuera"?"#9295A1":"#E9E9EF"),TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,ToolTip=item.Name};
            // Tournaments marked "Afuera" are greyed and struck through.
            if(item.Status=="Afuera")name.TextDecorations=TextDecorations.Strikethrough;
            Grid.SetColumn(name,1);grid.Children.Add(name);
            var buy=new TextBlock{Text=Dollars(item.BuyIn),Foreground=B("#9295A1"),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,0,10,0)};Grid.SetColumn(buy,2);grid.Children.Add(buy);
            var badge=new Border{Background=B(StatusColor(item.Status)),CornerRadius=new CornerRadius(8),Padding=new Thickness(9,7,9,7),Child=new TextBlock{Text=StatusText(item),FontWeight=FontWeights.Bold,Foreground=Brushes.White,TextTrimming=TextTrimming.CharacterEllipsis}};Grid.SetColumn(badge,3);grid.Children.Add(badge);
            scheduleCard.Children.Add(grid);
            scheduleCard.Children.Add(new Border{Height=1,Background=B("#24262D")});
        }
        panel.Children.Add(new Border{Background=B("#0C0F12"),CornerRadius=new CornerRadius(20),Padding=new Thickness(22),Child=scheduleCard});
        // With a phase given, only the first two children exist, so the final table is added only
        // for the full view.
        if(phase<0 && settings.FinalTableEnabled && settings.FinalTableSession==settings.CurrentSessionId && settings.FinalTablePrizes.Count>0)
            panel.Children.Add(BuildFinalTablePreview());
        if(phase>=0)
        {
            // Indexes 0 and 1 are the summary and schedule borders added above.
            panel.Children[0].Visibility=phase==0?Visibility.Visible:Visibility.Collapsed;
            panel.Children[1].Visibility=phase==1?Visibility.Visible:Visibility.Collapsed;
        }
        return panel;
    }
    private void StartTableOverlays()
    {
        // The window scan runs only once nextScan has passed and then pushes it two seconds ahead,
        // while SyncTableOverlays runs on every tick; any exception is shown in feedback rather
        // than stopping the timer.
        tableTimer.Tick+=(_,_)=>{try{if(DateTime.UtcNow>=nextScan){detectedTables=Native.Windows().Where(Native.IsPokerTable).ToList();nextScan=DateTime.UtcNow.AddSeconds(2);}SyncTableOverlays();}catch(Exception ex){feedback.Text="Botonera: "+ex.Message;}};
        obsCheckTimer.Tick+=async(_,_)=>await PollBroadcast();
        tableTimer.Start();obsCheckTimer.Start();
    }
    /// <summary>
    /// Sets stopping, stops both timers, then closes every badge window from a copied array before
    /// clearing the dictionary and closing the live frame.
    /// </summary>
    private void StopTableOverlays(){stopping=true;tableTimer.Stop();obsCheckTimer.Stop();foreach(var badge in tableBadges.Values.ToArray())badge.Window.Close();tableBadges.Clear();CloseLiveFrame();}
    private void AttachOverlay(Window overlay,nint owner,bool clickThrough)
    {
        // The native handle exists only from SourceInitialized, so all style changes wait for that
        // event.
        overlay.SourceInitialized+=(_,_)=>
        {
            var h=new WindowInteropHelper(overlay).Handle;
            SetWindowDisplayAffinity(h,0x00000011);
            // Hands the owner handle to the native window before the extended styles are changed.
            SetWindowLongPtr(h,-8,owner);
            var exStyle=GetWindowLongPtr(h,-20).ToInt64();
            const long noActivate=0x08000000,toolWindow=0x00000080,transparent=0x00000020;
            // Keeps the existing extended bits and adds no-activate and tool-window; the
            // transparent bit, which lets clicks pass through, is added only when clickThrough is
            // true.
            SetWindowLongPtr(h,-20,new IntPtr(exStyle|noActivate|toolWindow|(clickThrough?transparent:0)));
            HwndSource.FromHwnd(h)?.AddHook(static(IntPtr hwnd,int msg,IntPtr wParam,IntPtr lParam,ref bool handled)=>IntPtr.Zero);
        };
    }
    /// <summary>
    /// A borderless, transparent 220×36 window that stays out of the taskbar, does not take focus
    /// when shown and is not topmost.
    /// </summary>
    private Window Overlay()=>new Window{Width=220,Height=36,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,Topmost=false};
    private Button TableButton(string label,Action action)
    {
        // Starts from the window's default Button style in Resources and overrides it for a
        // compact 28-pixel dark button.
        var button=new Button{Content=label,Style=(Style)Resources[typeof(Button)],Height=28,MinHeight=28,FontSize=10,FontWeight=FontWeights.Medium,Padding=new Thickness(7,3,7,3),Margin=new Thickness(0),Background=B("#292336"),Foreground=B("#F2ECFF"),BorderBrush=B("#443750")};
        button.Click+=(_,_)=>action();
        return button;
    }
}

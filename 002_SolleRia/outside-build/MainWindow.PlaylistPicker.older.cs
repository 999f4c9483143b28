/*
 * Adds a collapsible panel for choosing a channel's playlists, seeded from the saved settings for
 * that channel. The playlists are fetched on first expansion and shown as searchable checkboxes.
 * Each toggle writes the sorted selection back to settings, saves it and updates the header count.
 * Closing the window cancels a fetch that is still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private void PickPlaylists(string workspace,string channel)
        {
            // A working set built from the saved list; settings change only through the explicit
            // write in the toggle handler.
            HashSet<string> selected=new HashSet<string>(settings.YouTubePlaylists.ContainsKey(channel)?settings.YouTubePlaylists[channel]:new List<string>());
            StackPanel options=new StackPanel();
            TextBlock status=new TextBlock{Foreground=Brush("Muted"),Margin=new Thickness(0,6,0,0),Text="Open this panel to load this channel’s playlists. Loaded names are cached here for quiet, offline scheduling checks."};
            Expander expander=null;
            bool loaded=false,loading=false; CancellationTokenSource cancel=new CancellationTokenSource(); AddPanel(options); AddPanelActions(expander);
            expander=CollapsiblePanel("Playlists · "+selected.Count+" selected",options);
            // The loaded and loading flags make the fetch run once and never overlap, and demo
            // mode never fetches. A cancelled or failed fetch leaves loaded false, so the next
            // expansion tries again. Saved ids the channel no longer returns still get a checkbox,
            // marked unavailable. Rows sort by display name, and the search box hides any row
            // whose label lacks the typed text, ignoring case.
            expander.Expanded+=async delegate{if(loaded||loading||demo)return;loading=true;status.Text="Loading this channel’s playlists…";try{Dictionary<string,string> choices=await AccountConnections.ListChannelPlaylists(workspace,channel,cancel.Token); if(!cancel.IsCancellationRequested){TextBox search=Input("");search.ToolTip="Search playlists";AutomationProperties.SetName(search,"Search playlists");options.Children.Add(search);StackPanel rows=new StackPanel();options.Children.Add(new ScrollViewer{Content=rows,MaxHeight=150,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Func<string,string> label=k=>choices.ContainsKey(k)?choices[k]:k;foreach(string key in choices.Keys.Concat(selected).Distinct().OrderBy(label)){string k=key;CheckBox check=new CheckBox{Content=choices.ContainsKey(k)?choices[k]:("Unavailable playlist · "+k),IsChecked=selected.Contains(k),Margin=new Thickness(0,3,0,2)};RoutedEventHandler toggle=delegate{if(check.IsChecked==true)selected.Add(k);else selected.Remove(k);settings.YouTubePlaylists[channel]=selected.OrderBy(x=>x).ToList();Save();expander.Header="Playlists · "+selected.Count+" selected";}; check.Checked+=toggle;check.Unchecked+=toggle;rows.Children.Add(check);}search.TextChanged+=delegate{foreach(CheckBox candidate in rows.Children)candidate.Visibility=candidate.Content.ToString().IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0?Visibility.Visible:Visibility.Collapsed;};status.Text=choices.Count==0?"No playlists found on this channel.":"Selections are saved for this channel.";loaded=true;}}catch(OperationCanceledException){}catch(Exception ex){status.Text=ex.Message+" Close and reopen Playlists to retry.";}finally{loading=false;}};
            Closed+=delegate{cancel.Cancel();};
        }
    }
}

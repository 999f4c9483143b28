/*
 * Builds parts of the calendar board. It sizes month rows to the visible viewport, shows one day's
 * cards in a popup, draws date labels and small controls, and applies board edits with a notice.
 * AddCommandReleaseBadges attaches pending release destinations to matching cards, or adds
 * placeholder cards when none match. CombineBoardCards then merges cards that share a video or
 * caption, a local day and a posted state into one card holding all their parts.
 * MissingBoardPlatforms lists the board platforms that a card and its sibling reservations have
 * not yet planned.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Net.Http;
using mswin=System.Windows;
using System.Runtime.InteropServices;using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Windows.Automation;
using Encoding=System.Text.Encoding;

namespace SolleRia {
public partial class MainWindow : Window {
  /// <summary>
  /// Odd-indexed rows are treated as week rows and row 0 as the header. Each week gets
  /// floor((viewport − calendar top − header height − 5) / weeks), with a minimum of 110. For
  /// example, viewport 900, top 100 and header 40 over 6 weeks give floor(755/6) = 125.
  /// </summary>
  void FitScheduleMonthRows(Grid calendar) {
  var weeks=calendar.RowDefinitions.Where(delegate(RowDefinition row,int index) { return index%2==1; }).ToArray();
  ScrollViewer viewer=null;
  Action fit=delegate {
    // Skips the fit until a viewer has been found and laid out with a real height.
    if(viewer==null||viewer.ViewportHeight<=0) return;
    // Adding VerticalOffset turns the on-screen position into a content offset, so the result
    // stays the same while the user scrolls.
    var top=calendar.TranslatePoint(new Point(),viewer).Y+viewer.VerticalOffset;
    var perWeek=Math.Max(110,Math.Floor((viewer.ViewportHeight-top-calendar.RowDefinitions[0].ActualHeight-5)/weeks.Length));
      foreach(var row in weeks) {
        row.MinHeight=perWeek;
      }
    };
    ScrollChangedEventHandler resized=delegate(object sender,ScrollChangedEventArgs e) {
      // ScrollChanged bubbles up from nested viewers, and ordinary scrolling also raises it. Only
      // height changes of this viewer trigger a refit.
      if(e.OriginalSource==viewer&&e.ViewportHeightChange!=0) fit();
    };
    // Visual parents exist only once the grid is loaded, so the nearest ScrollViewer ancestor is
    // looked up here.
    calendar.Loaded+=delegate {
      DependencyObject parent=calendar;
      while(parent!=null&&!(parent is ScrollViewer)) parent=VisualTreeHelper.GetParent(parent);
      viewer=parent as ScrollViewer;
      if(viewer!=null) { viewer.ScrollChanged+=resized; fit(); }
    };
    // Unhooking on unload stops the handler from following a viewer the grid has left. A later
    // Loaded finds the viewer again.
    calendar.Unloaded+=delegate {
      if(viewer!=null) viewer.ScrollChanged-=resized;
      viewer=null;
    };
  }
  /// <summary>
  /// StaysOpen=false lets a click outside the popup dismiss it.
  /// </summary>
  void ShowBoardDay(Button anchor,DateTime day,List<VisualBoardCard> cards){
    var popup=new Popup { PlacementTarget=anchor,
      Placement=PlacementMode.Bottom,VerticalOffset=6,
      StaysOpen=false,AllowsTransparency=true,
      PopupAnimation=PopupAnimation.Fade };
    var panel=new StackPanel();
    var header=new DockPanel();
    var close=UiIcons.FocusAction("close","Close day preview",delegate{popup.IsOpen=false;});
    DockPanel.SetDock(close,Dock.Right);
    header.Children.Add(close);
    var avatar=new Image{Source= NativeBrand.Mark(),Width=28,Height=28,Margin=new Thickness(0,0,10,0)};
    DockPanel.SetDock(avatar,Dock.Left);
    header.Children.Add(avatar);
    header.Children.Add(Stack(
      Text(day.ToString("dddd, MMM d"),17,Ink,true),
      Text(cards.Count+(cards.Count==1?" video · ":" videos · ")+FriendlyZone(),12,Muted,false)));
    panel.Children.Add(header);
    var items=new StackPanel{Margin=new Thickness(0,12,0,0)};
    foreach(var card in cards) items.Children.Add(new Border{Child=BoardTile(card,true,true),Padding=new Thickness(7),Margin=new Thickness(0,0,0,6),Background= AppearancePreferences.Brush("SurfaceAlt"),
        CornerRadius=new CornerRadius(5)});
    if(cards.Count==0) items.Children.Add(Text("No videos for this day.",12,Muted,false));
    // Window height minus 220 is clamped to 180–440. For example, 600 gives 380, 1000 gives 440
    // and 300 gives 180.
    panel.Children.Add(new ScrollViewer{Content=items,MaxHeight=Math.Max(180,Math.Min(440,ActualHeight-220)),
      VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
    // Button clicks inside any tile bubble up to here, so acting on a card also closes the
    // preview.
    items.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler(delegate{popup.IsOpen=false;}));
    popup.Child=new Border{Child=panel,Width=400,Padding=new Thickness(16),CornerRadius=new CornerRadius(10),
      Background= AppearancePreferences.Brush("Surface"),BorderBrush= AppearancePreferences.Brush("Border"),
      BorderThickness=new Thickness(1)};
    popup.IsOpen=true;
  }
  /// <summary>
  /// The "%d" format yields the bare day number, because "d" alone would be the short-date pattern.
  /// Today is drawn bold in accent text on a lime circle. In month view, days outside VisibleMonth
  /// are muted.
  /// </summary>
  UIElement BoardDateLabel(DateTime day) {
    bool today=day.Date==LocalNow().Date;
    var label=Text(day.ToString("%d"),14,
      today?(Brush)AppearancePreferences.Brush("AccentText"):(calendarMonthView&&day.Month!=VisibleMonth.Month)?Muted:Ink,today);
    label.HorizontalAlignment=HorizontalAlignment.Center;
    label.VerticalAlignment=VerticalAlignment.Center;
    return new Border{Child=label,
      Width=28,Height=28,CornerRadius=new CornerRadius(14),
      Background=today?Lime:Brushes.Transparent,
      HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,5)};
  }
  Expander BoardDisclosure(string label,UIElement items) {
    return new Expander{Header=label,ToolTip=label,Content=items,Foreground=Muted,
      HorizontalContentAlignment=HorizontalAlignment.Stretch,
      Template=boardDisclosureTemplate.Value};
  }
  /// <summary>
  /// The label is the visible text, and name supplies both the tooltip and the automation name.
  /// </summary>
  Button BoardSmallButton(string label,string name,Action click) {
    var b=Button(label,click,false,false);
    b.FontSize=12;b.MinHeight=22;b.Margin=new Thickness(0,1,2,1);
    b.Padding=new Thickness(4,2,4,2);b.ToolTip=name;
    AutomationProperties.SetName(b,name);
    return b;
  }
  /// <summary>
  /// The message is stored with the current workspace. The hint label is updated only while the
  /// Calendar page shows it, and Notify runs in every case.
  /// </summary>
  void BoardNotice(string message) {
    boardMessageWorkspace=Wid;boardMessage=message;
    if(page=="Calendar"&&boardHintLabel!=null) boardHintLabel.Text=message;
    Notify(message);
  }
  /// <summary>
  /// Does nothing while saving or busy. A failing change shows its exception message instead.
  /// Render runs after both success and failure.
  /// </summary>
  void BoardChange(Action change,string message) {
    if(visualBoardSaving||busy)return;
    try {
      change();saveStatus=null;boardPick=null;
      BoardNotice(message);
    } catch(Exception exception) { BoardNotice(exception.Message); }
    Render();
  }
  /// <summary>
  /// Counts a platform as planned if it comes from this card, from a reservation with the same
  /// source id and exact local time (with platform evidence or in demo), or from the card's own
  /// pending destinations. The result keeps BoardPlatformNames order, minus planned names, compared
  /// case-insensitively.
  /// </summary>
  string[] MissingBoardPlatforms(VisualBoardCard card) {
    var planned=boardReservations.Where(delegate(VisualBoardCard c){
      if(c==card) return true;
      return (demo||c.HasPlatformEvidence)&&card.Source!=null&&
        c.Source!=null&&c.Source.Id==card.Source.Id&&
        c.Local==card.Local;
    }).SelectMany(delegate(VisualBoardCard c){return c.Platforms;});
    return BoardPlatformNames.Except(planned.Concat(card.Platforms).Concat(
      card.PendingDestinations.Select(delegate(CommandReleaseDestination r){return r.Platform;})),
      StringComparer.OrdinalIgnoreCase).ToArray();
  }
  /// <summary>
  /// Releases are kept only for this workspace, when unfinished, not "Scheduled in MM", on a board
  /// platform and with ticks inside the DateTime range. They are then converted to the workspace
  /// zone, filtered to [start, end) and sorted by time.
  /// </summary>
  void AddCommandReleaseBadges(List<VisualBoardCard> cards,DateTime start,DateTime end) {
    var zone=TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(Wid).TimeZoneId);
    var releases=CommandDeliveries.Where(delegate(CommandReleaseDestination r){
      return r.WorkspaceId==Wid&&!r.Finished&&r.Status!="Scheduled in MM"&&
        BoardPlatformNames.Contains(r.Platform)&&r.TargetUtcTicks>0&&
        r.TargetUtcTicks<=DateTime.MaxValue.Ticks;})
      .Select(r=>new{
        Row=r,Local=TimeZoneInfo.ConvertTimeFromUtc(new DateTime(r.TargetUtcTicks,DateTimeKind.Utc),zone)})
      .Where(x=>x.Local>=start&&x.Local<end)
      .OrderBy(x=>x.Local);
    // Makes one group per source hash, video id and local day, so each video gets at most one
    // badge set per day.
    foreach(var release in releases.GroupBy(x=>
      Tuple.Create(x.Row.SourceHash,x.Row.VideoId,x.Local.Date))) {
      var video=Videos.FirstOrDefault(delegate(Video v){
        return v.Id==release.Key.Item2&&v.Hash==release.Key.Item1;
      });
      // Release badges use the same local calendar day as posts.
      var target=release.First().Local;
      // Same-day cards match by source id and hash, or by any row's video id. An exact time match
      // sorts first, then unposted before posted. When the video is null, no card matches.
      var card=video==null?null:cards.Where(delegate(VisualBoardCard c){
        return c.Local.Date==target.Date&&((c.Source!=null&&
          c.Source.Id==video.Id&&c.Source.Hash==video.Hash)||
          c.Rows.Any(delegate(ScheduledPost r){
            return r.VideoId==video.Id;}));
      }).OrderByDescending(delegate(VisualBoardCard c){
        return c.Local==target;
      }).ThenBy(delegate(VisualBoardCard c){
        return c.Posted;
      }).FirstOrDefault();
      if(card==null) {
        // The title may come from any non-review workspace video with the same id and a non-empty
        // matching hash, but Source stays the Videos match, which can be null.
        var titleSource=video??state.Videos.FirstOrDefault(delegate(Video v){
          return v.WorkspaceId==Wid&&v.Id==release.Key.Item2&&!v.NeedsReview&&
            !string.IsNullOrEmpty(release.Key.Item1)&&v.Hash==release.Key.Item1;
        });
        card=new VisualBoardCard{Local=target,
          Source=video,Title=titleSource==null
            ? "Library video unavailable"
            : DisplayTitle(titleSource)};
        cards.Add(card);
      }
      card.PendingDestinations.AddRange(release.Select(x=>x.Row));
    }
  }
  List<VisualBoardCard> CombineBoardCards(List<VisualBoardCard> entries) {
    // Only cards with a source are indexed, so every Source reached through this lookup is
    // non-null.
    var releasesBySlot=entries.Where(c=>c.Source!=null).ToLookup(c=>Tuple.Create(c.Local,c.Posted));
    var titled=entries.Select(delegate(VisualBoardCard card) {
      var source=card.Source??card.PosterSource;
      // Published-only badges can have no local source.
      // Reattach one only by a normalized title prefix.
      if(source==null&&!string.IsNullOrWhiteSpace(card.Title)) {
        var caption=OverviewBadgeReport.Normalize(card.Title);
        var matches=Videos.Where(v=>!v.NeedsReview&&!string.IsNullOrWhiteSpace(v.Title))
          .Where(v=>OverviewBadgeReport.StartsWithTitle(caption,OverviewBadgeReport.Normalize(v.Title))).ToList();
        if(matches.Count==1) source=matches[0];
        else if(matches.Count>1&&matches.Select(v=>v.Title.Trim().Replace('’','\'')).Distinct(StringComparer.OrdinalIgnoreCase).Count()==1) {
          var matchedIds=releasesBySlot[Tuple.Create(card.Local,card.Posted)].Where(delegate(VisualBoardCard other){
            return matches.Any(delegate(Video library){return library.Id==other.Source.Id;});
          }).ToList();
          if(matchedIds.Select(c=>c.Source.Id).Distinct().Count()==1&&
            !matchedIds.Any(delegate(VisualBoardCard c){
              return c.Platforms.Intersect(card.Platforms).Any();}))
            source=matchedIds[0].Source;
        }
      }
      // The caption is trimmed, apostrophe-normalized, whitespace-collapsed and lowercased, then
      // cut to its first sentence if that has at least 18 characters. For example, "Launch day is
      // here. See you" becomes "launch day is here.", which is 19 characters.
      var caption1=System.Text.RegularExpressions.Regex.Replace((card.Title??"").Trim().Replace('’','\''),@"\s+"," ").ToLowerInvariant();
      var firstSentence=System.Text.RegularExpressions.Regex.Match(caption1,@"^.+?[.!?](?=\s|$)");
      if(firstSentence.Success&&firstSentence.Value.Length>=18) caption1=firstSentence.Value;
      // Keys are "source:" plus the id, or "caption:" plus the caption. A sourceless caption under
      // 18 characters keys on the card itself, so that card never merges.
      return new{Card=card,Source=source,
        Key=(object)(source==null?
          (caption1.Length<18?(object)card:"caption:"+caption1):
          "source:"+source.Id)};
    });
    var result=new List<VisualBoardCard>();
    foreach(var group in titled.GroupBy(x=>Tuple.Create(x.Key,x.Card.Local.Date,x.Card.Posted))) {
      // Cards that were already combined contribute their parts, so regrouping flattens instead of
      // nesting.
      var parts=group.SelectMany(x=>x.Card.Parts??new List<VisualBoardCard>{x.Card})
        .OrderBy(delegate(VisualBoardCard c){return c.Local;}).ToList();
      DateTime earliest=parts[0].Local;
      // A lone part is returned unchanged, except that it gains the title-matched source as
      // PosterSource.
      if(parts.Count==1) {
        if(parts[0].Source==null&&group.First().Source!=null)
          parts[0].PosterSource=group.First().Source;
        result.Add(parts[0]);continue;
      }
      // Takes its time from the earliest part, and Posted only if every part is posted. Platform,
      // pending and confirmed lists are deduplicated, while rows, destinations and proof are
      // concatenated.
      var combined=new VisualBoardCard{Local=earliest,Parts=parts,Title=group.First().Source==null?parts[0].Title:DisplayTitle(group.First().Source),
        Source=parts.Select(delegate(VisualBoardCard c){return c.Source;}).FirstOrDefault(delegate(Video v){return v!=null;}),
        PosterSource=group.First().Source,
        Posted=parts.All(c=>c.Posted),Preview=parts[0].Preview,
        PendingDestinations=parts.SelectMany(delegate(VisualBoardCard c){return c.PendingDestinations;}).Distinct().ToList(),
        Platforms=parts.SelectMany(delegate(VisualBoardCard c){return c.Platforms;}).Distinct().ToList(),
        Rows=parts.SelectMany(delegate(VisualBoardCard c){return c.Rows;}).ToList(),
        ConfirmedPlatforms=parts.SelectMany(delegate(VisualBoardCard c){return c.ConfirmedPlatforms;}).Distinct().ToList(),
        Destinations=parts.SelectMany(delegate(VisualBoardCard c){return c.Destinations;}).ToList(),
        PlatformProof=parts.SelectMany(delegate(VisualBoardCard c){return c.PlatformProof;}).ToList()};
      // Offered only when all parts share one time and every part with platform evidence can move
      // itself. The move shifts the draft rows, then calls each part's own mover.
      if(parts.Select(c=>c.Local).Distinct().Count()==1&&
        parts.All(delegate(VisualBoardCard c){return !c.HasPlatformEvidence||c.MoveRemote!=null;})) {
        combined.MoveRemote=delegate(DateTime t) {
          if(combined.Rows.Count>0) boardDraft.Move(combined.Rows.Select(p=>p.Id),t,null);
          foreach(var part in parts.Where(c=>c.MoveRemote!=null)) part.MoveRemote(t);
        };
      }
      // Kept only when exactly one part offers it. With several, none is chosen.
      var manage=parts.Where(delegate(VisualBoardCard c){return c.ManageTikTok!=null;}).ToList();
      if(manage.Count==1) combined.ManageTikTok=manage[0].ManageTikTok;
      result.Add(combined);
    }
    return result;
  }
}
}

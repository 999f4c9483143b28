/*
 * Shows a borderless, transparent startup window built wholly in code, with a drifting line
 * pattern, a progress bar and a hidden retry button. The owner calls Report on the UI thread to
 * move the bar and set the stage and message, calls ShowFailure to reveal the retry button, and
 * calls Finish to close it normally. Closing it any other way cancels the Cancellation token so
 * startup work can stop. Every close also detaches all ripple animations.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Threading;

namespace SolleRia
{
    public sealed class StartupSplashWindow : Window
    {
        readonly TextBlock task;
        readonly TextBlock percent;
        readonly TextBlock detail;
        internal Image StartupMark { get; private set; }
        readonly Border fill;
        Button retry;
        public event Action RetryRequested;
        /// <summary>
        /// Holds one transform per ripple line, so the Closed handler can detach their animations
        /// and AnimationPosition can read the first one.
        /// </summary>
        readonly List<TranslateTransform> movements;
        /// <summary>
        /// Set by Finish, so an expected close does not cancel startup.
        /// </summary>
        bool finished;

        public CancellationTokenSource Cancellation { get; private set; }

        static Brush Color(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        public StartupSplashWindow()
        {
            Cancellation = new CancellationTokenSource();
            Width = 900;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Title = "Starting SolleRia";
            // Loads the Inter family from resources/fonts under the application base folder. The
            // trailing separator makes the Uri name a folder for the #Inter lookup.
            FontFamily=new FontFamily(new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"resources","fonts")+System.IO.Path.DirectorySeparatorChar),"./#Inter");
            NativeBrand.Apply(this);
            movements=new List<TranslateTransform>();

            var shell=new Border{CornerRadius=new CornerRadius(16),Background=Color("#04182A"),BorderBrush=Color("#29435A"),BorderThickness=new Thickness(1),ClipToBounds=true};
            var grid=new Grid();shell.Child=grid;Content=shell;
            var ripples=new Canvas{ClipToBounds=true};grid.Children.Add(ripples);
            for(int i=0;i<17;i++){double y=i*24-78;var ripple=new Path{Data=Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,"M -70,{0} C 140,{1} 238,{2} 447,{3} S 745,{4} 975,{5}",y,y+95,y-56,y-21,y+90,y-12)),Stroke=Color("#627D90"),StrokeThickness=1,Opacity=.25,IsHitTestVisible=false};var move=new TranslateTransform();ripple.RenderTransform=move;ripples.Children.Add(ripple);movements.Add(move);
                // Each line bobs 3 px up and down over 3.5 s, but only when the system allows
                // client-area animation and high contrast is off.
                if(SystemParameters.ClientAreaAnimation&&!SystemParameters.HighContrast) move.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(-3,3,TimeSpan.FromSeconds(3.5)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});}

            StartupMark=new Image{Source=NativeBrand.Symbol(),Width=68,Height=58,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,43,0,0)};grid.Children.Add(StartupMark);

            var titleText="M I D N I G H T";
            {
                var title=new TextBlock{Text=titleText,FontSize=27,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,107,0,0)};grid.Children.Add(title);
            }

            // The progress row's second column is Auto width, so the percentage keeps its size and
            // the stage text takes the rest of the 430 px.
            var subtitle=new TextBlock{Text="M E D I A   M A N A G E R",FontSize=10,Foreground=Color("#D3E1ED"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,147,0,0)};grid.Children.Add(subtitle);var progressRow=new Grid{Width=430,VerticalAlignment=VerticalAlignment.Top,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,193,0,0)};progressRow.ColumnDefinitions.Add(new ColumnDefinition());progressRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});grid.Children.Add(progressRow);
            task=new TextBlock{Text="Opening your local workspace…",Foreground=Brushes.White,FontSize=12};progressRow.Children.Add(task);percent=new TextBlock{Text="0%",Foreground=Brushes.White,FontSize=12};Grid.SetColumn(percent,1);progressRow.Children.Add(percent);var track=new Border{Width=430,Height=7,CornerRadius=new CornerRadius(4),Background=Color("#27404F"),VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,220,0,0)};fill=new Border{Width=0,Height=7,CornerRadius=new CornerRadius(4),Background=Color("#CBF755"),HorizontalAlignment=HorizontalAlignment.Left};track.Child=fill;grid.Children.Add(track);
            // The retry button hides itself before raising RetryRequested. The handler is copied
            // to a local so an unsubscribe between the null check and the call cannot null it.
            detail=new TextBlock{Text="Preparing your videos, accounts and schedules",FontSize=10,Foreground=Color("#ABC3D5"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,242,0,0)};grid.Children.Add(detail);retry=new Button{Content="Retry startup",FontSize=11,Padding=new Thickness(10,3,10,3),Background=Color("#CBF755"),Foreground=Color("#04182A"),BorderThickness=new Thickness(0),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,14,12),Visibility=Visibility.Collapsed};retry.Click+=delegate{retry.Visibility=Visibility.Collapsed;var handler=RetryRequested;if(handler!=null)handler();};grid.Children.Add(retry);
            // DragMove lets the borderless window be dragged, and any exception it raises is
            // swallowed.
            MouseLeftButtonDown+=delegate{try{DragMove();}catch{}};Closed+=delegate{if(!finished)Cancellation.Cancel();movements.ForEach(m=>{m.BeginAnimation(TranslateTransform.XProperty,null);m.BeginAnimation(TranslateTransform.YProperty,null);});};
        }
        static Color ColorFrom(string hex){return (Color)ColorConverter.ConvertFromString(hex);}
        public void Report(int value,string stage,string message)
        {
            // Must run on the window's thread. The value is clamped to 0–100 and the bar width is
            // scaled from the 430 px track, so 37 gives 430 × 37 / 100 = 159.1 px and 150 gives
            // the full 430 px.
            Dispatcher.VerifyAccess();value=Math.Max(0,Math.Min(100,value));percent.Text=value+"%";task.Text=stage;detail.Text=message;fill.Width=430*value/100.0;
        }
        /// <summary>
        /// Keeps the last reported message after the failure text, so a second call also keeps the
        /// first failure's text.
        /// </summary>
        public void ShowFailure(string message)
        {task.Text="Startup needs attention";detail.Text=message+" Last step: "+detail.Text;retry.Visibility=Visibility.Visible;}
        /// <summary>
        /// Reads the horizontal offset of the first ripple line.
        /// </summary>
        public double AnimationPosition{get{return movements[0].X;}}
        public string TaskLabel{get{return task.Text;}}
        public string DetailLabel{get{return detail.Text;}}
        public string PercentageLabel{get{return percent.Text;}}
        public void Finish(){finished=true;Close();}
    }
}

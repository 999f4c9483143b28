/*
 * Imports a set of chosen files into the current workspace while a modal progress window is open.
 * The window's ContentRendered handler does the work. For each file it waits with
 * Engine.WaitForSelectedVideo, registers the file with Engine.RegisterImport and saves. When it
 * finishes it closes the window, and only then does ShowDialog return. The handler and the code
 * after ShowDialog share the counts, the unreadable paths and the error texts. That later code
 * prunes paths, saves, shows a summary and re-renders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms=System.Windows.Forms;
using QRCoder;
namespace SolleRia{
    public partial class MainWindow:Window{
        private void ImportStagedMedia(string[] paths,Action<Video> onImported)
        {
            // Nothing happens while busy is set. onImported receives the stored Video for every
            // file that was registered, whether it is new or was already present.
            if(paths==null||busy)return;
            // Blank entries are dropped and duplicates are removed ignoring case, so "A.mp4" and
            // "a.mp4" count as one file in every total.
            paths=paths.Where(path=>!string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if(paths.Length==0)return;
            var workspace=Wid;int added=0,existing=0;
            var errors=new List<string>();var unreadable=new List<string>();
            var cancel=new CancellationTokenSource();
            var message=new TextBlock{Text="Preparing "+paths.Length+" file(s)…",FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
            bool finished=false;
            var progress=new Window{Title="Preparing files",Owner=this,Width=390,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Padding=new Thickness(18),Content=new StackPanel{Children={message,new Button{Content="Cancel",Width=82,Height=30,Margin=new Thickness(0,14,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left}}}};
            ((Button)((StackPanel)progress.Content).Children[1]).Click+=(s,e)=>cancel.Cancel();
            // While work is running, a close request is refused and turned into a cancel request.
            // The window can only close after the finally block has set finished.
            progress.Closing+=(s,e)=>{if(!finished){e.Cancel=true;cancel.Cancel();}};
            // Work starts only after the dialog is first drawn. ShowDialog runs its own message
            // loop, so the awaits resume on the interface thread and can update message directly.
            progress.ContentRendered+=async(s,e)=>{
                try{
                    for(int i=0;i<paths.Length;i++){
                        cancel.Token.ThrowIfCancellationRequested();
                        var path=paths[i];var name=System.IO.Path.GetFileName(path);
                        var label=paths.Length==1?name:name+" ("+(i+1)+" of "+paths.Length+")";
                        message.Text="Reading "+label+"…";
                        Video file;
                        try{
                            int index=i;
                            // The loop variable i is shared by every iteration, so comparing it
                            // with the copied index ignores late reports from an earlier file. A
                            // negative percent is shown as waiting for the file to finish writing.
                            var updatedProgress=new Progress<int>(percent=>{if(!finished&&!cancel.IsCancellationRequested&&i==index)message.Text=percent<0?"Waiting for "+label+" to finish writing. Retrying automatically…":"Reading "+label+" · "+percent+"%";});
                            file=await Engine.WaitForSelectedVideo(path,cancel.Token,((IProgress<int>)updatedProgress).Report);
                        }catch(OperationCanceledException){throw;}catch(Exception ex){unreadable.Add(path);errors.Add(name+" — "+ex.Message);continue;}
                        cancel.Token.ThrowIfCancellationRequested();
                        // RegisterImport returns true for a new entry and false for a known one.
                        // In both cases the Video with that hash goes to the callback, and the
                        // state is saved after each file, so a cancel keeps the files already
                        // done.
                        if(Engine.RegisterImport(state,workspace,new FileInfo(file.Path),file.Length,file.ModifiedUtc,file.Hash,true,null))added++;else existing++;
                        onImported?.Invoke(state.Videos.First(v=>v.WorkspaceId==workspace&&v.Hash==file.Hash));
                        Save();
                    }
                }catch(OperationCanceledException){}
                catch(Exception ex){errors.Add("Import could not finish: "+ex.Message);}
                finally{finished=true;progress.Close();}
            };
            busy=true;backgroundTickRunning=true;
            progress.ShowDialog();
            busy=false;backgroundTickRunning=false;
            bool cancelled=cancel.IsCancellationRequested;
            // Pruning and folder cleanup are skipped after a cancel.
            if(!cancelled){PruneImportedPaths(paths,unreadable);ForgetMissingLibraryFolders(workspace);}
            Save();
            // Empty lines are filtered out, and at most six errors are listed. For example, three
            // files with one failure give "Checked 3 file(s).", then the count line, then one
            // error.
            FriendlyMessageBox.Show(this,string.Join(Environment.NewLine,new[]{
                (cancelled?"Cancelled after":"Checked")+" "+paths.Length+" file(s).",
                "New: "+added+"; already in MM: "+existing+"; unreadable/unavailable: "+unreadable.Count+".","",
                string.Join(Environment.NewLine,errors.Take(6))
            }.Where(x=>x.Length>0)),cancelled?"Import stopped":"Import Into MM");
            Render();
        }
    }
}

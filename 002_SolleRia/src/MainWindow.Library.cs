/*
 * Scans the current workspace's watched folder on a serialized copy of the state off the interface
 * thread. The results are then merged into the live state, saved and rendered. busy and
 * backgroundTickRunning stay set during the scan, and the workspace picker is disabled. The
 * finally block clears both flags, re-enables the picker and calls DrainPendingMetaRead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using WinForms=System.Windows.Forms;
namespace SolleRia{
    public partial class MainWindow{
        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Monitor the selected library folder.")]
        private async void DoAutoTickAsync(){if(busy){Notify(backgroundTickRunning?"A background check is already running. New videos appear when the folder check finishes.":"Finish the current operation, then refresh the folder.");return;}
                var workspace=Wid;busy=true;SetProcessingFlag(ref backgroundTickRunning,true);workspacePicker.IsEnabled=false;Notify("Scanning your watched folder… You can continue browsing.");try{
                var serializer=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue};
                var snapshot=serializer.Deserialize<AppState>(serializer.Serialize(state));
                int activityBefore=snapshot.Activity.Count;
                var recoveredFrom=new Dictionary<string,string>();
                // ScanFolder fills recoveredFrom. MergeFolderScan then receives it together with
                // the activity count taken before the scan.
                var added=await Task.Run(()=>Engine.ScanFolder(snapshot,workspace,recoveredFrom));
                MergeFolderScan(state,snapshot,workspace,activityBefore,recoveredFrom);Save();
                // Imported metadata is queued only when the scan added videos.
                Render();Notify(added+" new completed videos found.");if(added>0)QueueImportedMetadata(workspace);
                }catch(Exception ex){Notify("Folder scan needs attention: "+ex.Message);}finally{busy=false;SetProcessingFlag(ref backgroundTickRunning,false);workspacePicker.IsEnabled=true;DrainPendingMetaRead();}
        }
    }
}

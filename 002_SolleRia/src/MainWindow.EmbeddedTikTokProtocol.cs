/*
 * Drives embedded TikTok Studio pages in WebView2 through the Chrome DevTools Protocol. Execute
 * dispatches a message dictionary by its "method" field to one of these actions: creating a page,
 * navigating, closing a secondary page, evaluating script, attaching an authorized upload file to
 * a page node, or forwarding a whitelisted input event. The caption writer runs a bundled script,
 * substituting a JSON request for a placeholder, and reads back a State describing the editor. It
 * then clicks, selects all, deletes and types the caption paragraph by paragraph, confirming focus
 * before each key or text input and verifying the text at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private sealed partial class EmbeddedTikTokSession : IDisposable
        {
            internal async Task<object> Execute(Dictionary<string, object> msg)
            {
                Check();
                string method = EmbeddedTikTokSession.Field(msg, "method");
                string pageId = EmbeddedTikTokSession.Field(msg, "pageId");
                // newPage is honoured only when addressed to the session's own PageId. Any other
                // newPage either fails the lookup below or ends at the unsupported-command
                // exception.
                if (method == "newPage" && pageId == PageId)
                {
                    return await NewPage();
                }
                WebView2 view;
                // A null or unregistered page id throws here, before "args" is read. A missing or
                // non-dictionary "args" makes the cast below throw.
                if (pageId == null || !views.TryGetValue(pageId, out view))
                {
                    throw new InvalidOperationException("Unknown embedded page.");
                }
                CoreWebView2 core = view.CoreWebView2;
                Dictionary<string, object> args = (Dictionary<string, object>)msg["args"];
                // Navigation is handled before the Allowed check, so goto still works after a page
                // has left the allowed sites.
                if (method == "goto")
                {
                    await NavigateFixedPage(core, EmbeddedTikTokSession.Field(args, "url"));
                    return core.Source;
                }
                // Only secondary pages can be closed. The view is removed from the dictionary and
                // the visual tree before it is disposed. A close aimed at PageId falls through and
                // ends at the unsupported-command exception.
                if (method == "close" && pageId != PageId)
                {
                    views.Remove(pageId);
                    pages.Children.Remove(view);
                    view.Dispose();
                    return true;
                }
                // Every command below this point requires the current source to pass Allowed, so
                // evaluate, setFile and input cannot run once the page has moved elsewhere.
                if (!EmbeddedTikTokSession.Allowed(core.Source))
                {
                    throw new InvalidOperationException("The TikTok page changed.");
                }
                if (method == "evaluate" || method == "setFile")
                {
                    string expression = EmbeddedTikTokSession.Field(args, "expression");
                    // evaluate asks for the value as JSON. setFile sets returnByValue to false, so
                    // the result is a remote object reference carrying objectId and subtype.
                    string reply = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", json.Serialize(new
                    {
                        expression = expression,
                        awaitPromise = true,
                        returnByValue = (method == "evaluate")
                    }));
                    Dictionary<string, object> parsed = json.Deserialize<Dictionary<string, object>>(reply);
                    // Any script exception is reported with this generic message, not the page's
                    // own error text.
                    if (parsed.ContainsKey("exceptionDetails"))
                    {
                        throw new InvalidOperationException("TikTok Studio could not read the selected control.");
                    }
                    Dictionary<string, object> result = (Dictionary<string, object>)parsed["result"];
                    if (method == "evaluate")
                    {
                        object value;
                        // A result without a "value" entry, such as undefined, is returned as
                        // null.
                        return result.TryGetValue("value", out value) ? value : null;
                    }
                    string path = EmbeddedTikTokSession.Field(args, "path");
                    // setFile needs an authorized file, the requested path's full form equal to it
                    // (ignoring case), an upload page, and a DOM node as the evaluated result. A
                    // relative "clip.mp4" is resolved against the current directory before the
                    // comparison.
                    if (authorizedFile == null || !string.Equals(Path.GetFullPath(path), authorizedFile, StringComparison.OrdinalIgnoreCase) || !MainWindow.IsEmbeddedTikTokUpload(core.Source) || EmbeddedTikTokSession.Field(result, "subtype") != "node")
                    {
                        throw new InvalidOperationException("The TikTok upload file or control changed.");
                    }
                    string objectId = EmbeddedTikTokSession.Field(result, "objectId");
                    await MainWindow.SetEmbeddedDraftFileAsync(core, objectId, path);
                    // The remote object handle is released once the file has been attached.
                    await core.CallDevToolsProtocolMethodAsync("Runtime.releaseObject", json.Serialize(new { objectId = objectId }));
                    return true;
                }
                if (method == "input")
                {
                    string inputMethod = EmbeddedTikTokSession.Field(args, "method");
                    // Only these three DevTools input methods are forwarded, and their "params"
                    // are passed through unchanged.
                    if (inputMethod != "Input.dispatchKeyEvent" && inputMethod != "Input.dispatchMouseEvent" && inputMethod != "Input.insertText")
                    {
                        throw new InvalidOperationException("Unsupported Studio input.");
                    }
                    await core.CallDevToolsProtocolMethodAsync(inputMethod, json.Serialize(args["params"]));
                    return true;
                }
                throw new InvalidOperationException("Unsupported embedded page command.");
            }
        }

        /// <summary>
        /// Lower-case field names match the DevTools JSON property names, so JavaScriptSerializer
        /// can fill them directly.
        /// </summary>
        private sealed class DraftRemoteValue
        {
            public string subtype;
            public string objectId;
            public string value;
        }

        /// <summary>
        /// exceptionDetails is non-null when the evaluated script threw.
        /// </summary>
        private sealed class DraftProtocolReply
        {
            public DraftRemoteValue result;
            public object exceptionDetails;
        }

        private sealed partial class EmbeddedTikTokCaptionWriter
        {
            /// <summary>
            /// Filled by name from the JSON the bundled script returns. x and y are the point to
            /// click in the editor, and missing lists whatever the script reports as absent.
            /// </summary>
            class State
            {
                public bool matches;
                public bool ok;
                public bool empty;
                public int x;
                public int y;
                public string[] missing;
            }
            readonly CoreWebView2 core;
            readonly string caption;
            readonly string filename;
            readonly string script;
            readonly CancellationToken cancel;
            /// <summary>
            /// Stays constant for this writer and is sent with every request, while each request
            /// also gets a fresh id.
            /// </summary>
            readonly string session = Guid.NewGuid().ToString("N");
            readonly JavaScriptSerializer json = new JavaScriptSerializer();
            internal EmbeddedTikTokCaptionWriter(CoreWebView2 core,string caption,string filename,CancellationToken cancel)
            {
                this.core=core;
                this.caption=caption;
                this.filename=filename;
                this.cancel=cancel;
                // The script is loaded once per writer from a manifest resource. If the resource
                // is absent, the stream is null and the StreamReader constructor throws.
                using(StreamReader reader=new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.EmbeddedTikTokCaption.js")))script=reader.ReadToEnd();
            }
            async Task<State> Read(string op,string tag=null)
            {
                cancel.ThrowIfCancellationRequested();
                string request=json.Serialize(new {id=Guid.NewGuid().ToString("N"),op,session,caption,filename,tag});
                // ExecuteScriptAsync returns the script's result as JSON. A JSON null result
                // deserializes to a null State, which most callers check.
                return json.Deserialize<State>(await core.ExecuteScriptAsync(script.Replace("__REQUEST__",request)));
            }
            async Task Input(string method,object args)
            {
                cancel.ThrowIfCancellationRequested();
                await core.CallDevToolsProtocolMethodAsync("Input."+method,json.Serialize(args));
            }
            async Task Key(string key,int code)
            {
                await Focused();
                // Enter is sent as keyDown with text "\r" so the editor receives a line break.
                // Other keys use rawKeyDown with no text.
                if(key=="Enter")
                    await Input("dispatchKeyEvent",new {type="keyDown",key,code=key,windowsVirtualKeyCode=code,text="\r"});
                else await Input("dispatchKeyEvent",new {type="rawKeyDown",key,code=key,windowsVirtualKeyCode=code});
                await Input("dispatchKeyEvent",new {type="keyUp",key,code=key,windowsVirtualKeyCode=code});
            }
            async Task Focused()
            {
                State state=await Read("focused");
                if(state==null||!state.ok)throw new InvalidOperationException("The Studio caption editor changed. Open the draft to review it.");
            }
            async Task Insert(string text)
            {
                await Focused();
                await Input("insertText",new {text});
            }
            async Task<bool> Matches()
            {
                State state=await Read("read");
                return state.matches;
            }
            internal async Task Prepare(Action<string> progress)
            {
                progress("assembling TikTok Studio's caption");
                // The script is told to invalidate before "focus" is asked for the editor's click
                // coordinates.
                await Read("invalidate");
                State state=await Read("focus");
                if(state==null||!state.ok)throw new InvalidOperationException("TikTok did not expose its caption editor in Studio.");
                // A press and release at the reported point focuses the editor before any keys are
                // sent.
                await Input("dispatchMouseEvent",new {type="mousePressed",x=state.x,y=state.y,button="left",clickCount=1});
                await Input("dispatchMouseEvent",new {type="mouseReleased",x=state.x,y=state.y,button="left",clickCount=1});
                await Focused();
                // modifiers=2 marks Ctrl in DevTools key events, so this pair selects all text;
                // the Delete that follows clears it.
                await Input("dispatchKeyEvent",new {type="keyDown",key="a",code="KeyA",text="\u0001",unmodifiedText="a",modifiers=2,windowsVirtualKeyCode=65});
                await Input("dispatchKeyEvent",new {type="keyUp",key="a",code="KeyA",modifiers=2,windowsVirtualKeyCode=65});
                await Key("Delete",46);
                // The editor must report empty before typing starts, otherwise old text would
                // merge with the new caption.
                state=await Read("focused");
                if(state==null||!state.empty)throw new InvalidOperationException("TikTok Studio did not clear every editor paragraph.");
                progress("entering the caption");
                // CRLF and lone CR are normalized to LF and empty entries are kept. For example,
                // "a\r\n\r\nb" becomes ["a","","b"]: insert "a", Enter, Delete for the empty line,
                // Enter, insert "b".
                string[] paragraphs=caption.Replace("\r\n","\n").Replace('\r','\n').Split(new[]{'\n'},StringSplitOptions.None);
                for(int i=0;i<paragraphs.Length;i++){if(i>0){await Key("Enter",13);await Focused();}if(paragraphs[i].Length==0){await Key("Delete",46);continue;}await Insert(paragraphs[i]);}
                state=await Read("missing");
                // Success needs a present, empty missing list plus a positive "read" match;
                // anything else aborts with this error.
                if(state==null||state.missing==null||state.missing.Length>0||!await Matches())throw new InvalidOperationException("TikTok Studio did not preserve the exact caption.");
            }
        }
    }
}

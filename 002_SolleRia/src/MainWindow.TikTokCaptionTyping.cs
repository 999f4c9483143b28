/*
 * Types a draft caption into TikTok Studio's caption editor and then gets the editor to confirm
 * each hashtag. Editor state is polled through Read with a named query. A non-matching prefill is
 * selected, deleted and replaced line by line. Each hashtag the state reports as missing is then
 * retyped and its suggestion clicked. The method ends by checking twice that the caption still
 * matches and that no tag is missing, and throws otherwise. All delays observe the shared cancel
 * token.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private sealed partial class EmbeddedTikTokCaptionWriter
        {
            /// <summary>
            /// A null progress callback simply skips the status messages.
            /// </summary>
            internal async Task WriteCaptionAsync(Action<string> progress)
            {
                if (progress != null)
                {
                    progress("Preparing TikTok caption…");
                }

                State start = null;
                // Up to 40 reads, 250 ms apart, give the editor about ten seconds to report state
                // before giving up.
                for (int attempt = 0; attempt < 40 && start == null; attempt++)
                {
                    start = await Read("start", null);
                    if (start == null)
                    {
                        await Task.Delay(250, cancel);
                    }
                }

                if (start == null)
                {
                    throw new InvalidOperationException("TikTok’s caption editor did not finish loading.");
                }

                // A caption that already matches skips the typing and goes straight to confirming
                // tags.
                if (!start.matches)
                {
                    State prefill = await Read("selectPrefill", null);
                    if (prefill == null || !prefill.ok)
                    {
                        throw new InvalidOperationException("This draft already has a different caption. Review it in Studio.");
                    }
                    await Task.Delay(90, cancel);
                    // The selectPrefill read has already selected the existing text, so one
                    // Backspace removes all of it; an empty editor needs no key.
                    if (!start.empty)
                    {
                        await Key("Backspace", 8);
                    }

                    State cleared = await Read("state", null);
                    if (cleared == null || !cleared.empty)
                    {
                        throw new InvalidOperationException("Studio did not clear the filename from the caption.");
                    }

                    // Line breaks are sent as Enter presses rather than inserted text, and empty
                    // lines insert nothing, so "a\n\nb" becomes "a", Enter, Enter, "b".
                    string[] lines = caption.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            await Key("Enter", 13);
                        }
                        if (lines[i].Length > 0)
                        {
                            await Insert(lines[i]);
                        }
                    }
                }

                if (!await Matches())
                {
                    throw new InvalidOperationException("Studio did not retain the complete draft caption.");
                }

                State state = await Read("state", null);
                // Tags are deduplicated case-insensitively, so "#Fun" and "#fun" are confirmed
                // once, and the list is copied because state is reassigned inside the loop.
                foreach (string tag in state.missing.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                {
                    if (progress != null)
                    {
                        progress("Confirming " + tag + " in TikTok…");
                    }

                    // Two passes at most: the second types the tag at 130 ms per character instead
                    // of 65, a slower retry for a tag the first pass left unconfirmed.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        state = await Read("state", null);
                        // The pass loop stops as soon as the tag is no longer missing or the
                        // caption stops matching.
                        if (state == null || !state.matches || !state.missing.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        State plain = await Read("selectPlain", tag);
                        if (plain == null || !plain.ok)
                        {
                            break;
                        }
                        await Task.Delay(90, cancel);
                        await Insert("#");

                        // Substring(1) skips the tag's first character, already typed as "#", and
                        // text elements keep emoji and combining sequences whole rather than
                        // splitting them.
                        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(tag.Substring(1));
                        while (elements.MoveNext())
                        {
                            await Insert(elements.GetTextElement());
                            await Task.Delay(pass == 0 ? 65 : 130, cancel);
                        }

                        // A mismatch after typing means a character was lost; the repair query
                        // selects the partial text and the whole tag is inserted in one step.
                        if (!await Matches())
                        {
                            State repair = await Read("repairDroppedCharacter", tag);
                            if (repair == null || !repair.ok)
                            {
                                break;
                            }
                            await Task.Delay(90, cancel);
                            await Insert(tag);
                            if (!await Matches())
                            {
                                break;
                            }
                        }

                        // Polls up to 40 times, 150 ms apart, until choose reports a clickable
                        // suggestion with coordinates.
                        for (int attempt = 0; attempt < 40; attempt++)
                        {
                            State choice = await Read("choose", tag);
                            if (choice == null || !choice.matches || !choice.missing.Contains(tag, StringComparer.OrdinalIgnoreCase))
                            {
                                break;
                            }
                            if (!choice.ok)
                            {
                                await Task.Delay(150, cancel);
                                continue;
                            }

                            // A press followed by a release at the coordinates reported by choose
                            // forms a single left click on the suggestion.
                            await Input("dispatchMouseEvent", new { type = "mousePressed", x = choice.x, y = choice.y, button = "left", clickCount = 1 });
                            await Input("dispatchMouseEvent", new { type = "mouseReleased", x = choice.x, y = choice.y, button = "left", clickCount = 1 });
                            await Task.Delay(150, cancel);

                            // Enter is sent only when activeChoice still reports the suggestion as
                            // active.
                            State active = await Read("activeChoice", tag);
                            if (active != null && active.ok)
                            {
                                await Key("Enter", 13);
                            }
                            await Task.Delay(100, cancel);
                            break;
                        }

                        // If choosing the suggestion left the caption differing and trimAddedSpace
                        // reports ok, one Backspace is sent.
                        if (!await Matches())
                        {
                            State trimmed = await Read("trimAddedSpace", tag);
                            if (trimmed != null && trimmed.ok)
                            {
                                await Key("Backspace", 8);
                            }
                        }
                    }
                }

                // Two checks 250 ms apart catch the editor changing the text shortly after the
                // tags are confirmed.
                for (int check = 0; check < 2; check++)
                {
                    state = await Read("state", null);
                    if (state == null || !state.matches)
                    {
                        throw new InvalidOperationException("The draft caption changed during hashtag preparation. Review the text in Studio.");
                    }
                    if (state.missing.Length > 0)
                    {
                        throw new InvalidOperationException("TikTok has not confirmed " + string.Join(", ", state.missing) + ".");
                    }
                    await Task.Delay(250, cancel);
                }
            }
        }
    }
}

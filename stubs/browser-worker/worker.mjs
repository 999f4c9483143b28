// Stand-in for the app's browser worker (browser-worker/worker.mjs, started by
// 002_SolleRia/src/BrowserWorkerClient.cs). The real worker drives a signed-in browser on the
// platforms' own sites with Playwright; those sites can't be reached here. This stand-in is plain
// node with no packages: it speaks the client's line protocol (one JSON request a line on stdin,
// one JSON reply a line on stdout, the request's id echoed) and answers every command on the
// client's allow-list as a browser that is signed in nowhere would: no platform page is open,
// access checks report signed-out, reads and uploads fail with a sign-in message, and an opened
// sign-in window waits for a sign-in that never comes (the client's timeout ends that wait).
import { createInterface } from "node:readline";
import { mkdirSync } from "node:fs";
import { join } from "node:path";

const platforms = new Set(["YouTube", "Instagram", "Facebook", "TikTok"]);
// Where each platform's sign-in page is; a signed-out browser lands there.
const signIn = {
  YouTube: "https://accounts.google.com/ServiceLogin?service=youtube",
  Instagram: "https://www.instagram.com/accounts/login/",
  Facebook: "https://www.facebook.com/login/",
  TikTok: "https://www.tiktok.com/login",
};
// Commands that open a page for the platform and list what is open afterwards.
const opening = new Set(["open", "openMetaTools", "openTikTokQueue", "list"]);
// Commands that read, inspect or act on an open, signed-in platform page.
const onPage = new Set(["read", "inspect", "inspectTikTok", "inspectInstagramSelected", "reviewInstagramSelected",
  "reviewInstagramPost", "probeInstagramTimezone", "resolveFacebookPost", "inspectMetaQueue", "inspectMetaPlanner",
  "inspectMetaPlannerRange", "inspectMetaPlannerIdentities", "readInstagramNative", "verifyInstagramNative",
  "executeInstagramNative", "inspectTikTokQueue", "nativeTikTokReview", "nativeTikTokRecoverUnsubmitted",
  "nativeTikTokPreflight", "nativeTikTokStatus", "nativeTikTokCalendarDelete", "nativeTikTokDelete",
  "nativeTikTokVerifyOldAbsence", "nativeTikTokReconcileRemoval"]);
// Commands that open an upload or share draft in the signed-in composer.
const drafting = new Set(["openInstagramUpload", "openTikTokUpload", "reviewInstagramShare", "commitInstagramShare"]);

function argument(name) {
  const at = process.argv.indexOf(name);
  return at >= 0 && at + 1 < process.argv.length ? process.argv[at + 1] : null;
}

const dataRoot = argument("--data-root");
if (!dataRoot) { process.stderr.write("worker: --data-root is required\n"); process.exit(2); }
// One browser profile folder per workspace and platform, as the real worker keeps them.
function profile(workspace, platform) {
  const folder = join(dataRoot, workspace.replace(/[^A-Za-z0-9._-]/g, "_"), platform);
  mkdirSync(folder, { recursive: true });
  return folder;
}

// Sign-in windows opened by openStudioAccess, per workspace and platform; nothing here ever signs in.
const signInWindows = new Map();

function failure(code, message) { const e = new Error(message); e.code = code; return e; }

async function answer(request) {
  const { command, workspace, platform } = request;
  if (typeof command !== "string") throw failure("badRequest", "The request names no command.");
  if (typeof workspace !== "string" || !workspace.trim()) throw failure("badRequest", "Workspace is required.");
  if (!platforms.has(platform)) throw failure("badRequest", "Unsupported platform.");
  const signedOut = `Sign in to ${platform} in this workspace's browser first.`;
  if (opening.has(command)) {
    if (command !== "list") profile(workspace, platform);
    // Only signed-in platform pages are listed; a signed-out browser has none.
    return { pages: [], signedIn: false, platform, signInUrl: signIn[platform] };
  }
  if (command === "checkStudioAccess") {
    const account = request.studioAccount || {};
    return { signedIn: false, platform, accountId: account.id || "", name: account.name || "",
      windowOpen: signInWindows.has(workspace + "\n" + platform), signInUrl: signIn[platform] };
  }
  if (command === "openStudioAccess") {
    profile(workspace, platform);
    const key = workspace + "\n" + platform;
    signInWindows.set(key, signIn[platform]);
    // The sign-in window stays open until someone signs in; no one can here, so no reply comes.
    return new Promise(() => {});
  }
  if (command === "close") {
    const open = signInWindows.delete(workspace + "\n" + platform);
    return { closed: open, platform };
  }
  if (onPage.has(command)) {
    if (typeof request.pageId !== "string") throw failure("noPage", "Choose an open platform page.");
    throw failure("signedOut", signedOut);
  }
  if (drafting.has(command)) {
    if (!request.studioDraft && command !== "commitInstagramShare") throw failure("badRequest", "No draft was sent.");
    throw failure("signedOut", signedOut);
  }
  throw failure("unsupported", "Unsupported browser operation.");
}

function reply(message) { process.stdout.write(JSON.stringify(message) + "\n"); }

const lines = createInterface({ input: process.stdin, crlfDelay: Infinity });
lines.on("line", async (line) => {
  let request;
  try { request = JSON.parse(line); } catch { reply({ id: null, ok: false, error: { code: "badRequest", message: "The request is not JSON." } }); return; }
  const id = request && typeof request.id === "string" ? request.id : null;
  try { reply({ id, ok: true, result: await answer(request || {}) }); }
  catch (e) { reply({ id, ok: false, error: { code: e.code || "failed", message: e.message } }); }
});
// The client closes stdin to stop the worker.
lines.on("close", () => process.exit(0));

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TalkTerm;

/// <summary>
/// One public key allowed to log in to a server account.
/// </summary>
public sealed class AuthorizedKey
{
    public string Line { get; init; } = "";           // exactly as it appears in the file - what deleting it is matched against
    public string Type { get; init; } = "";           // ssh-ed25519, ssh-rsa...
    public string Comment { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Blob { get; init; } = "";
    public string Note { get; set; } = "";            // "logged in with this", "a key on this PC", or empty
}

public sealed class ServerUser
{
    public string Name { get; init; } = "";
    public int Uid { get; init; }
    public string FullName { get; init; } = "";
    public string Home { get; init; } = "";
    /// <summary>Admin groups this user is in (sudo, wheel, admin). Empty means a normal account.</summary>
    public List<string> AdminGroups { get; init; } = [];
    public bool IsAdmin => AdminGroups.Count > 0;
}

/// <summary>
/// The result of a command that might need to be run with admin rights.
/// Ok is true when it ran - Output is what it printed, Error is set when it
/// didn't.
/// </summary>
public sealed record AdminResult(bool Ok, string Output, string Error);

/// <summary>
/// Managing accounts and key lists on this server, in a way a Windows user
/// can follow, without typing Linux commands one at a time.
///
/// It runs over the ssh connection already open, typing the same commands
/// you would:
///
///   listing keys:    cat     ~/.ssh/authorized_keys
///   changing keys:   the same file, rewritten - no special command
///   listing users:   getent passwd           (local or directory accounts)
///   admin or not:    getent group sudo wheel admin
///   deleting a user: sudo userdel, -r to take the home folder too
///   removing admin:  sudo gpasswd -d, and deleting the sudoers rule
///
/// Nothing is installed on the server.
///
/// When sudo needs a password it's asked for with -p '' so its prompt doesn't
/// appear mixed into the command's own output.
/// </summary>
public sealed class ServerAdmin(SshSession session)
{
    private readonly SshSession _session = session;

    /// <summary>The account this ssh connection is logged in as.</summary>
    public string LoginUser => _session.Profile.User;

    private bool IsRoot => LoginUser == "root";

    /// <summary>
    /// Asks the user for their sudo password, given the prompt to show. The
    /// window sets this; returning null cancels the command.
    /// </summary>
    public Func<string, string?>? AskPassword { get; set; }

    /// <summary>A password held for the session, so a second admin command doesn't ask again.</summary>
    private string? _sudoPassword;

    /// <summary>
    /// Whether sudo needs a password on this server. Worked out the first
    /// time it's needed - sudo -n fails at once if it would have to ask.
    /// </summary>
    private bool? _sudoNeedsPassword;

    /// <summary>
    /// Single-quotes for sh: each embedded ' becomes '\'' (close, escaped quote, reopen), so "o'x"
    /// becomes 'o'\''x'.
    /// </summary>
    private static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// The user names this works with. A trailing $ is allowed too, as used
    /// for machine accounts.
    /// </summary>
    private static readonly Regex SafeUserName = new(@"^[a-z_][a-z0-9_.-]{0,31}\$?$", RegexOptions.IgnoreCase);

    private static void CheckName(string user)
    {
        if (!SafeUserName.IsMatch(user))
            throw new InvalidOperationException(
                $"\"{user}\" isn't a user name TalkTerm can work with.");
    }

    /// <summary>
    /// Lists the keys allowed to log in to an account. The account isn't
    /// always the one logged in - a key can belong to someone else's account
    /// too.
    /// </summary>
    public List<AuthorizedKey> ListKeys(string user)
    {
        CheckName(user);
        // The cat is guarded by -f so an account with no key file gives an empty list rather than
        // an error.
        var r = RunFor(user, HomeOf(user) + "; " +
                             @"f=""$h/.ssh/authorized_keys""; if [ -f ""$f"" ]; then cat ""$f""; fi");
        if (!r.Ok)
            throw new InvalidOperationException(r.Error.Length > 0 ? r.Error : "Couldn't read the key list.");

        var mine = LocalKeyBlobs();             // keys on this PC, to say that against each
        var loginBlob = BlobOfLocalKey(_session.Profile.KeyFile);

        var list = new List<AuthorizedKey>();
        foreach (var raw in r.Output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Blank lines and comment lines are skipped; they are kept untouched when the file is
            // rewritten, since RemoveKeys works on raw lines.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
            var k = Parse(line);
            // TalkTerm logs in with this account and its key - say so, since
            // deleting it changes how TalkTerm gets in.
            if (user == LoginUser && loginBlob != null && k.Blob == loginBlob)
                k.Note = "The key you're logged in with";
            else if (mine.Contains(k.Blob)) k.Note = "A key on this PC";
            list.Add(k);
        }
        return list;
    }

    /// <summary>
    /// Removes keys from an account's key list by writing the file back
    /// without them. Matched by the whole line, so two keys with the same
    /// comment aren't confused with each other.
    /// </summary>
    public void RemoveKeys(string user, IReadOnlyCollection<AuthorizedKey> remove)
    {
        CheckName(user);
        // Unlike ListKeys there is no -f check: a missing file makes cat fail and the delete stops
        // before writing.
        var r = RunFor(user, HomeOf(user) + "; cat \"$h/.ssh/authorized_keys\"");
        if (!r.Ok)
            throw new InvalidOperationException(r.Error.Length > 0 ? r.Error : "Couldn't read the key list.");

        // Lines are compared after only the trailing \r is removed, matching how ListKeys stored
        // Line, so CRLF files still match.
        var drop = remove.Select(k => k.Line).ToHashSet();
        var lines = r.Output.Split('\n').Select(l => l.TrimEnd('\r'))
                               .Where(l => !drop.Contains(l)).ToList();

        // Keep it readable: trailing blank lines aren't kept, so the file
        // isn't growing one empty line on every delete.
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // A non-empty file always ends with exactly one newline; removing every key leaves an
        // empty file rather than deleting it.
        var text = lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";

        // Base64 carries the text through the shell untouched; its alphabet has no quotes, so Q
        // adds no escapes.
        var b64 = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(text));

        // Decoded into a temporary file first and only then copied over the
        // real one, so a transfer that breaks off part way can't leave the
        // account's key list half-written. Copying in place keeps the file's
        // owner and permissions.
        var w = RunFor(user, $"{HomeOf(user)}; f=\"$h/.ssh/authorized_keys\"; t=$(mktemp) || exit 1; " +
                             $"printf %s {Q(b64)} | base64 -d > \"$t\" && cat \"$t\" > \"$f\"; r=$?; rm -f \"$t\"; exit $r");
        if (!w.Ok)
            throw new InvalidOperationException(w.Error.Length > 0 ? w.Error : "Couldn't save the key list.");
    }

    private static AuthorizedKey Parse(string line)
    {
        // "type blob comment" and may have options in front of the type -
        // find the type instead of assuming it's first.
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Options such as from="..." can come before the type, so the first word with a key-type
        // prefix is taken as the type.
        var t = Array.FindIndex(parts, p => p.StartsWith("ssh-") || p.StartsWith("ecdsa-") || p.StartsWith("sk-"));
        // A line with no recognisable type, or a type with nothing after it, is still listed with
        // its text cut to 60 characters, so it can be deleted.
        if (t < 0 || t + 1 >= parts.Length) return new AuthorizedKey { Line = line, Type = "unknown", Comment = line.Length > 60 ? line[..60] + "..." : line };

        var blob = parts[t + 1];
        string fp;
        // The fingerprint is the SHA-256 of the decoded blob in unpadded Base64, e.g. a
        // 44-character digest becomes 43 characters after the "=" is trimmed.
        try { fp = "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(blob))).TrimEnd('='); }
        catch (FormatException) { fp = "(not readable)"; }

        return new AuthorizedKey
        {
            Line = line, Type = parts[t], Blob = blob, Fingerprint = fp,
            Comment = string.Join(' ', parts.Skip(t + 2)),
        };
    }

    private static HashSet<string> LocalKeyBlobs()
    {
        var s = new HashSet<string>();
        try
        {
            foreach (var f in KeyTools.ListKeys())
            {
                var b = BlobOfLocalKey(f);
                if (b != null) s.Add(b);
            }
        }
        catch (Exception) { /* no keys here - nothing to mark */ }
        return s;
    }

    /// <summary>The blob part of a .pub file's "type blob comment" line - the same part authorized_keys carries.</summary>
    private static string? BlobOfLocalKey(string keyFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(keyFile) || !File.Exists(keyFile + ".pub")) return null;
            var p = File.ReadAllText(keyFile + ".pub").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return p.Length >= 2 ? p[1] : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Groups whose members count as admins.</summary>
    private static readonly string[] AdminGroupNames = ["sudo", "wheel", "admin"];

    /// <summary>
    /// Lists the server's user accounts for people - not system accounts -
    /// and which admin groups each is in.
    /// </summary>
    public List<ServerUser> ListUsers()
    {
        // passwd first, then which of these accounts are in an admin group.
        // getent instead of reading /etc/passwd - on a machine signed in to
        // directory accounts the users aren't in that file at all.
        var r = RunPlain("getent passwd; echo '---groups---'; getent group " +
                         string.Join(' ', AdminGroupNames) + "; true");
        if (!r.Ok)
            throw new InvalidOperationException(
                r.Error.Length > 0 ? r.Error : "Couldn't read the user list.");

        // The marker splits the output into the passwd part and the group part; without the marker
        // only passwd lines are read.
        var parts = r.Output.Split("---groups---");

        // member -> groups
        var inGroup = new Dictionary<string, List<string>>();
        if (parts.Length > 1)
            foreach (var line in parts[1].Split('\n'))
            {
                var f = line.Trim().Split(':');
                // name:password:gid:members; only the members listed in the group line are seen
                // here, not users whose primary group it is.
                if (f.Length < 4) continue;
                foreach (var member in f[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!inGroup.TryGetValue(member, out var gs)) inGroup[member] = gs = [];
                    gs.Add(f[0]);
                }
            }

        var users = new List<ServerUser>();
        foreach (var line in parts[0].Split('\n'))
        {
            var f = line.Trim().Split(':');
            // name:x:uid:gid:gecos:home:shell
            if (f.Length < 7 || !int.TryParse(f[2], out var uid)) continue;
            // 1000 and up is a person; below that, services and system accounts.
            if (uid < 1000 || uid >= 65534) continue;
            users.Add(new ServerUser
            {
                Name = f[0], Uid = uid, Home = f[5],
                FullName = f[4].Split(',')[0],
                AdminGroups = inGroup.TryGetValue(f[0], out var gs) ? gs : [],
            });
        }
        // Ordinal order, so names sort by character code regardless of culture.
        return users.OrderBy(u => u.Name, StringComparer.Ordinal).ToList();
    }

    // -------------------------------------------------------------------
    //  Changing accounts
    // -------------------------------------------------------------------

    /// <summary>
    /// Takes an account out of its admin groups and deletes its sudoers rule,
    /// if it has one.
    /// </summary>
    public void RemoveAdmin(ServerUser user)
    {
        CheckName(user.Name);
        var s = new StringBuilder();
        foreach (var g in user.AdminGroups)
            s.Append($"gpasswd -d {Q(user.Name)} {Q(g)} >/dev/null || exit 1; ");
        // And the account's own sudoers rule, if any - without that, removing
        // from the group alone leaves the account with sudo still.
        s.Append($"rm -f /etc/sudoers.d/{Q(user.Name)}");
        var r = RunAdmin(s.ToString());
        if (!r.Ok)
            throw new InvalidOperationException(r.Error.Length > 0 ? r.Error : "Couldn't remove admin rights.");
    }

    /// <summary>
    /// Deletes an account, optionally with its home folder and after ending
    /// its running programs. Returns what the delete printed.
    /// </summary>
    public string DeleteUser(ServerUser user, bool deleteHome, bool endPrograms)
    {
        CheckName(user.Name);
        // Deleting the account logged in with ends the session mid-way.
        if (user.Name == LoginUser || user.Name == "root")
            throw new InvalidOperationException("TalkTerm won't delete the account you're logged in with, or root.");

        var n = Q(user.Name);
        var goAhead =
            (endPrograms ? $"pkill -KILL -u {n} 2>/dev/null; sleep 1; " : "") +
            "userdel " + (deleteHome ? "-r " : "") + n + " 2>&1; r=$?; " +
            // The account is only gone once passwd no longer lists it.
            $"if getent passwd {n} >/dev/null; then exit 1; fi; " +
            $"rm -f /etc/sudoers.d/{n}; exit 0";
        var raw = RunAdmin(goAhead);
        if (!raw.Ok)
        {
            var m = (raw.Output + "\n" + raw.Error).Trim();
            // This userdel message is turned into advice to tick the option that ends running
            // programs.
            if (m.Contains("currently used by process", StringComparison.OrdinalIgnoreCase))
                m = $"{user.Name} is still logged in or running programs. " +
                    "Try again with \"End their running programs first\" checked.";
            throw new InvalidOperationException(m.Length > 0 ? m : "Couldn't delete the user.");
        }
        return raw.Output.Trim();
    }

    /// <summary>
    /// Runs a command as the logged-in account, without sudo.
    /// </summary>
    private AdminResult RunPlain(string script)
    {
        var (code, stdout, stderr) = _session.Run("sh -c " + Q(script));
        return new AdminResult(code == 0, stdout, stderr.Trim());
    }

    /// <summary>Runs a command as an admin, saying so if the account has no sudo.</summary>
    private AdminResult RunAdmin(string script)
    {
        // root needs nothing more, and shouldn't be asked for anything.
        if (IsRoot) return RunPlain(script);

        // Checked once per session with sudo -n, which fails instead of prompting; the answer is
        // then reused.
        _sudoNeedsPassword ??= _session.Run("sudo -n true").Code != 0;

        // -n: never prompt - no password is needed here.
        if (_sudoNeedsPassword == false)
        {
            var (code, stdout, stderr) = _session.Run("sudo -n sh -c " + Q(script));
            return new AdminResult(code == 0, stdout, stderr.Trim());
        }

        // -p '' so the prompt doesn't show up inside the command's own
        // output, where it would be mistaken for what the command printed.
        // Up to three tries: a mistyped password asks again rather than
        // failing.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A remembered password is reused without asking; only a rejected one is cleared, so
            // the next try asks again.
            _sudoPassword ??= AskPassword?.Invoke(attempt == 0
                ? $"Your password for {LoginUser} (sudo needs it for this):"
                : "That password wasn't accepted. Try again:");
            // A null from the prompt, or no prompt set, cancels the whole command.
            if (_sudoPassword is null) throw new OperationCanceledException();

            var (code, stdout, stderr) = _session.Run(
                "sudo -S -p '' sh -c " + Q(script), _sudoPassword + "\n");

            // Not in sudoers at all - no password will change that.
            if (Regex.IsMatch(stderr, "not in the sudoers|is not allowed to run sudo",
                              RegexOptions.IgnoreCase))
                throw new InvalidOperationException(
                    $"{LoginUser} doesn't have admin (sudo) rights on this server.");

            if (Regex.IsMatch(stderr, "incorrect password|Sorry, try again|no password was provided",
                              RegexOptions.IgnoreCase))
            { _sudoPassword = null; continue; }

            // Any other result is returned as is, including a command failure, so it isn't
            // mistaken for a wrong password.
            return new AdminResult(code == 0, stdout, stderr.Trim());
        }
        // Reached only after three rejected passwords.
        throw new InvalidOperationException("sudo didn't accept the password.");
    }

    /// <summary>Runs a command plainly for the logged-in account's own files, and as admin for anyone else's.</summary>
    private AdminResult RunFor(string user, string script)
        => user == LoginUser ? RunPlain(script) : RunAdmin(script);

    /// <summary>
    /// Shell that sets h to an account's home folder, read from passwd rather
    /// than assumed. The name has been checked already; single quotes are the
    /// second guard, the same as everywhere else here.
    /// </summary>
    private static string HomeOf(string user) =>
        user == "root" ? "h=/root" : $"h=$(getent passwd {Q(user)} | cut -d: -f6)";
}

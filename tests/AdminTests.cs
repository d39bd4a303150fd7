/*
 * Exercises ServerAdmin and KeyTools against the local SSH server. Helpers create Linux accounts
 * and authorized_keys files through the shell as root. Each test then connects a session and
 * checks what ServerAdmin reads or changes by asking the machine directly with getent, cat or file
 * checks. Accounts are made only when id can't find them, so the tests can run again on the same
 * machine. The Admin helper answers sudo prompts from a fixed list and returns null once the list
 * runs out.
 */
using Xunit;

namespace TalkTerm.Tests;

public class AdminTests
{
    /// <summary>
    /// Creates the account only when id fails, sets its password to pw- followed by the name, and
    /// with admin also adds it to the sudo group. Options go straight into useradd, for example -c
    /// to set the full-name field.
    /// </summary>
    static void Account(string name, string options = "", bool admin = false) =>
        Server.Sh($"id {name} >/dev/null 2>&1 || useradd -m -s /bin/bash {options} {name}; echo '{name}:pw-{name}' | chpasswd" +
                  (admin ? $"; usermod -aG sudo {name}" : ""));

    static void AuthorizedKeys(string user, string text)
    {
        // The text goes to a temporary file first so that install can copy it into place with the
        // user as owner and mode 600. The .ssh directory is then handed to the same user.
        string temp = Path.GetTempFileName();
        File.WriteAllText(temp, text);
        Server.Sh($"mkdir -p ~{user}/.ssh && install -o {user} -m 600 {temp} ~{user}/.ssh/authorized_keys && chown {user} ~{user}/.ssh");
    }

    /// <summary>The key on this PC (KeyTools' default), made once.</summary>
    static string LocalKey() => File.Exists(Settings.DefaultKeyFile) ? Settings.DefaultKeyFile : KeyTools.CreateKey();

    /// <summary>
    /// Takes the second space-separated field of a public key line, the base64 key itself. Two
    /// files holding the same key therefore compare equal whatever their comments or options.
    /// </summary>
    static string Blob(string pubFile) => File.ReadAllText(pubFile).Split(' ')[1];

    static ServerAdmin Admin(SshSession session, params string?[] answers)
    {
        var queue = new Queue<string?>(answers);
        // Each password prompt takes the next answer in order, and after the last one it gets
        // null. The sudo test shows that null ends the operation with OperationCanceledException.
        return new ServerAdmin(session) { AskPassword = _ => queue.Count > 0 ? queue.Dequeue() : null };
    }

    [Fact]
    public void ListUsersReadsPeopleWithTheirNamesAndAdminGroups()
    {
        // The comment 'Ada Admin,Room 1' checks that FullName keeps only the part before the first
        // comma.
        Account("tt_ada", "-c 'Ada Admin,Room 1'", admin: true);
        Account("tt_plain");
        using var session = Server.Connect();
        var users = new ServerAdmin(session).ListUsers();
        var ada = users.Single(u => u.Name == "tt_ada");
        Assert.Equal(("Ada Admin", "/home/tt_ada"), (ada.FullName, ada.Home));
        Assert.Equal(["sudo"], ada.AdminGroups);
        Assert.False(users.Single(u => u.Name == "tt_plain").IsAdmin);
        // Accounts below uid 1000, such as root, daemon and nobody, are left out, and the list
        // comes back in ordinal name order.
        Assert.True(ada.Uid >= 1000);
        Assert.DoesNotContain(users, u => u.Name is "root" or "daemon" or "nobody");
        Assert.Equal(users.Select(u => u.Name).OrderBy(n => n, StringComparer.Ordinal), users.Select(u => u.Name));
    }

    [Fact]
    public void ListKeysReadsEachLine_AndRemoveKeysKeepsTheRest()
    {
        Account("tt_keys");
        string key = LocalKey();
        string other = Path.Combine(KeyTools.SshDir, "other_key");
        if (!File.Exists(other)) Server.Sh($"ssh-keygen -q -t ed25519 -N '' -C other -f {other}");
        string mine = File.ReadAllText(key + ".pub").Trim();
        string laptop = "from=\"10.0.0.1\",no-pty ssh-ed25519 " + Blob(other + ".pub") + " laptop key";
        // The file mixes a comment line, CRLF endings, a key with options in front, an unparsable
        // line and trailing blank lines. Only the three key lines are listed.
        AuthorizedKeys("tt_keys", $"# keys for tt_keys\r\n{mine}\r\n{laptop}\r\nssh-rsa not!base64 broken\r\n\r\n\r\n");

        // Logging in with the local key is what lets the first entry be noted as the key of the
        // current session.
        using var session = Server.Connect(Server.Profile("tt_keys", key), password: null);
        var admin = new ServerAdmin(session);
        var keys = admin.ListKeys("tt_keys");
        Assert.Equal(3, keys.Count);
        Assert.Equal("The key you're logged in with", keys[0].Note);
        // The laptop key's blob comes from other_key in the SSH directory, so it is noted as a key
        // on this PC even though its options and comment differ.
        Assert.Equal(("ssh-ed25519", "laptop key", "A key on this PC"), (keys[1].Type, keys[1].Comment, keys[1].Note));
        Assert.StartsWith("SHA256:", keys[1].Fingerprint);
        Assert.Equal("(not readable)", keys[2].Fingerprint);

        // Removing rewrites the file with LF endings. It keeps the comment line and drops the
        // trailing blank lines together with the two removed keys.
        admin.RemoveKeys("tt_keys", [keys[1], keys[2]]);
        Assert.Equal($"# keys for tt_keys\n{mine}\n", Server.Sh("cat ~tt_keys/.ssh/authorized_keys"));
    }

    [Fact]
    public void RemoveAdminTakesTheAccountOutOfItsGroupsAndSudoers()
    {
        Account("tt_boss", admin: true);
        Server.Sh("echo 'tt_boss ALL=(ALL) ALL' > /etc/sudoers.d/tt_boss");
        using var session = Server.Connect();
        // The session logs in as tester, and the single answer is the server password for the sudo
        // prompt.
        var admin = Admin(session, Server.Password);
        admin.RemoveAdmin(admin.ListUsers().Single(u => u.Name == "tt_boss"));
        Assert.DoesNotContain("tt_boss", Server.Sh("getent group sudo"));
        Assert.False(File.Exists("/etc/sudoers.d/tt_boss"));
        Assert.False(admin.ListUsers().Single(u => u.Name == "tt_boss").IsAdmin);
    }

    [Fact]
    public void DeleteUserRemovesTheAccountAndHome_ButNeverRootOrTheLoginAccount()
    {
        Account("tt_gone");
        using var session = Server.Connect();
        var admin = Admin(session, Server.Password);
        admin.DeleteUser(new ServerUser { Name = "tt_gone" }, deleteHome: true, endPrograms: true);
        Assert.Equal("", Server.Sh("getent passwd tt_gone"));
        Assert.False(Directory.Exists("/home/tt_gone"));

        // Root and tester, the account this session logged in as, are refused. A name containing
        // shell characters is refused with its own message before anything runs.
        Assert.Throws<InvalidOperationException>(() => admin.DeleteUser(new ServerUser { Name = "root" }, false, false));
        Assert.Throws<InvalidOperationException>(() => admin.DeleteUser(new ServerUser { Name = "tester" }, false, false));
        var bad = Assert.Throws<InvalidOperationException>(() => admin.DeleteUser(new ServerUser { Name = "x;rm -rf /" }, false, false));
        Assert.Contains("isn't a user name", bad.Message);
    }

    [Fact]
    public void SudoPasswordIsAskedAgainWhenWrong_AndItsFailuresAreTold()
    {
        Account("tt_victim", admin: true);
        using var session = Server.Connect();
        var prompts = new List<string>();
        var answers = new Queue<string>(["wrong", Server.Password]);
        var admin = new ServerAdmin(session) { AskPassword = p => { prompts.Add(p); return answers.Dequeue(); } };
        admin.RemoveAdmin(new ServerUser { Name = "tt_victim", AdminGroups = ["sudo"] });
        // A wrong answer is followed by a second prompt worded differently from the first.
        Assert.Equal(["Your password for tester (sudo needs it for this):", "That password wasn't accepted. Try again:"], prompts);

        // Three wrong answers end with this message, while a null answer cancels instead.
        var threeWrong = Assert.Throws<InvalidOperationException>(() => Admin(session, "a", "b", "c").RemoveAdmin(new ServerUser { Name = "tt_victim" }));
        Assert.Equal("sudo didn't accept the password.", threeWrong.Message);
        Assert.Throws<OperationCanceledException>(() => Admin(session, [null]).RemoveAdmin(new ServerUser { Name = "tt_victim" }));

        Account("tt_plain");
        // An account without sudo rights gets a refusal that names it.
        using var plain = Server.Connect(Server.Profile("tt_plain"), "pw-tt_plain");
        var refused = Assert.Throws<InvalidOperationException>(() => Admin(plain, "pw-tt_plain").RemoveAdmin(new ServerUser { Name = "tt_victim" }));
        Assert.Equal("tt_plain doesn't have admin (sudo) rights on this server.", refused.Message);
    }

    [Fact]
    public void KeysAreCreatedBackedUpAndRestored()
    {
        string key = LocalKey();
        Assert.Equal(key, KeyTools.FindKey());
        Assert.Contains(key, KeyTools.ListKeys());
        // With the default key already on this PC, creating another is refused.
        Assert.Throws<InvalidOperationException>(() => KeyTools.CreateKey());

        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string locked = Path.Combine(dir, "id_locked"), plain = Path.Combine(dir, "id_plain");
        // One backup is locked with a passphrase and the other has an empty one. Opens reports
        // whether a key file can be read with a given passphrase.
        KeyTools.Backup(key, locked, "secret1");
        KeyTools.Backup(key, plain, "");
        Assert.False(KeyTools.Opens(locked, ""));
        Assert.False(KeyTools.Opens(locked, "wrong"));
        Assert.True(KeyTools.Opens(locked, "secret1"));
        Assert.True(KeyTools.Opens(plain, ""));

        // Restore decrypts the backup into the SSH directory under the backup's file name. The
        // restored key opens without a passphrase and has the same public blob as the original.
        // Restoring it a second time is refused because the file is already there.
        string restored = KeyTools.Restore(locked, "secret1");
        Assert.Equal(Path.Combine(KeyTools.SshDir, "id_locked"), restored);
        Assert.True(KeyTools.Opens(restored, ""));
        Assert.Equal(Blob(key + ".pub"), Blob(restored + ".pub"));
        Assert.Throws<InvalidOperationException>(() => KeyTools.Restore(locked, "secret1"));
        KeyTools.DeleteKey(restored);
        // DeleteKey removes both the private key and its .pub file.
        Assert.False(File.Exists(restored) || File.Exists(restored + ".pub"));
    }
}

/*
 * Checks the account code: LicenceToken.Verify must refuse any token whose signature is wrong or
 * missing, and then the Licence and Session flags stay off. The file also covers Clock.MovedBack's
 * limit, how the private Cognito.Refused maps sign-in error types to codes and messages, how the
 * reports file is capped and cleaned, and what Log.Private masks. The add-in folders collection
 * runs these tests one after another with the other classes that write under Log.Dir.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ralmetec.Revit.Account;

namespace Ralmetec.Revit.Tests;

/// <summary>What the account jobs rest on: the licence gate, the sign-in answers, the reports queue
/// and what the log lets out.</summary>
[Collection("add-in folders")]
public class AccountTests
{
    /// <summary>
    /// Encodes one token part as base64url: '+' becomes '-', '/' becomes '_' and the '=' padding is
    /// dropped.
    /// </summary>
    private static string Part(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Joins the header, the payload and the signature with dots, with all three encoded the same
    /// way.
    /// </summary>
    private static string Token(string header, string payload, byte[] signature) =>
        Part(header) + "." + Part(payload) + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void ALicenceTokenTheProductionKeyDidNotSignGrantsNothing()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The subject, device and day-long expiry all fit, so only the signature can make Verify
        // refuse.
        string payload = $"{{\"sub\":\"me\",\"dev\":\"{Device.Id}\",\"rel\":1,\"acc\":\"licence\",\"iat\":{now},\"exp\":{now + 86400}}}";
        // Claims that fit this account and computer, under a signature of someone else's making.
        string foreign = Token("{\"alg\":\"ES256\",\"typ\":\"JWT\"}", payload, Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());

        Assert.Null(LicenceToken.Verify(foreign, "me"));
        // The same token with its signature part cut off.
        Assert.Null(LicenceToken.Verify(foreign.Split('.')[0] + "." + foreign.Split('.')[1], "me"));
        // A header that asks for no algorithm, with an empty signature.
        Assert.Null(LicenceToken.Verify(Token("{\"alg\":\"none\"}", payload, new byte[0]), "me"));
        // A signature of 10 bytes, where ES256 uses 64.
        Assert.Null(LicenceToken.Verify(Token("{\"alg\":\"ES256\"}", payload, new byte[10]), "me"));
        // A refused signature is also recorded as a tokenSignature signal in Reports.
        Assert.Contains("tokenSignature", Reports.Signals());

        var licence = new Licence { Access = "licence", Token = foreign, CheckedAt = DateTime.UtcNow };
        Assert.False(licence.Allows);
        Assert.True(licence.Unverified);
        Assert.False(Session.Licensed);
        Assert.False(Session.SignedIn);
    }

    [Fact]
    public void AServerClockWellBehindWhatThisComputerSawMeansTheClockMovedBack()
    {
        // The newest log line is read as a time seen too, and the tests write lines now.
        var seen = DateTime.UtcNow;
        // A server time 6 minutes behind the last time seen counts as the clock moving back, and 4
        // minutes behind does not.
        Assert.True(Clock.MovedBack(seen.AddMinutes(-6), TimeSpan.Zero, seen, DateTime.MinValue, long.MaxValue));
        Assert.False(Clock.MovedBack(seen.AddMinutes(-4), TimeSpan.Zero, seen, DateTime.MinValue, long.MaxValue));
        // With nothing seen, a server time of now does not count as the clock moving back.
        Assert.False(Clock.MovedBack(seen, TimeSpan.Zero, DateTime.MinValue, DateTime.MinValue, long.MaxValue));
    }

    /// <summary>
    /// Refused is private and static, so it is found by type name and called through reflection;
    /// anything it throws arrives wrapped in a TargetInvocationException.
    /// </summary>
    private static AccountException Refused(string type, string message) =>
        (AccountException)typeof(Session).Assembly.GetType("Ralmetec.Revit.Account.Cognito")
            .GetMethod("Refused", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { type, message });

    [Fact]
    public void SignInRefusalsReadAsTheirOwnMessages()
    {
        Assert.Equal("TooMany", Refused("NotAuthorizedException", "Password attempts exceeded").Code);
        Assert.Equal("SessionExpired", Refused("NotAuthorizedException", "Invalid Refresh Token").Code);
        var wrong = Refused("UserNotFoundException", "User does not exist.");
        Assert.Equal("WrongPassword", wrong.Code);
        // A user that doesn't exist gets the same code and message as a wrong password.
        Assert.StartsWith("That email and password don't match", wrong.Message);
        Assert.Equal("NotConfirmed", Refused("UserNotConfirmedException", "").Code);
        Assert.Equal("ResetPassword", Refused("PasswordResetRequiredException", "").Code);
        Assert.Equal("TooMany", Refused("LimitExceededException", "").Code);
        // An answer not listed keeps its own code, and its text stays off the screen.
        var other = Refused("InternalErrorException", "stack trace with secrets");
        // The code is the error type itself, and the message is a fixed retry line rather than the
        // server's text.
        Assert.Equal(("InternalErrorException", "DalriBex couldn't sign you in. Try again."), (other.Code, other.Message));
    }

    [Fact]
    public void ReportsQueueUpToFiveHundredLinesAndForgetTheOldest()
    {
        // The reports file is shared across tests, so the queue is emptied before the test and
        // again after it.
        Reports.Clear();
        // 505 reports against a cap of 500 drop n0 to n4, which leaves n5 first and n504 last.
        for (int i = 0; i < 505; i++) Reports.Add("import", outcome: "n" + i);

        var queued = File.ReadAllLines(Path.Combine(Log.Dir, "reports.jsonl"));
        Assert.Equal(500, queued.Length);
        Assert.Contains("\"outcome\":\"n5\"", queued[0]);
        Assert.Contains("\"outcome\":\"n504\"", queued[499]);

        // A model's name never goes into a report, with or without its extension.
        Assert.Equal("(file) failed: could not read (file)", Reports.Clean("Chair.fbx failed: could not read Chair", "C:/models/Chair.fbx"));
        Reports.Clear();
    }

    [Fact]
    public void TheLogMasksAddressesTokensAndTheProfilePath()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The newline becomes a space, the three-part dotted token becomes (token) and the profile
        // folder becomes %USERPROFILE%.
        string line = Log.Private($"jane.doe@example.com sent eyJhbGciOiJ9.eyJzdWIiOiJ4In0.c2ln from {profile}/models\nnext");

        Assert.Equal("(email) sent (token) from %USERPROFILE%/models next", line);
        // With a limit of 10, the text keeps its first 10 characters and ends in "...".
        Assert.Equal("abcdefghij...", Log.Private("abcdefghijklmnop", 10));
    }
}

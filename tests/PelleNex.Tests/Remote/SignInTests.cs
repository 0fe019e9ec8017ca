/*
 * Signs in to the fixture server by password, by an existing session token, by a one-time ticket
 * file and through an emailed second factor, and checks that a wrong password surfaces the
 * server's own message.
 */
using System.IO;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [Collection("cloud")]
    public class SignInTests
    {
        readonly CloudServerFixture F;

        public SignInTests(CloudServerFixture f)
        {
            F = f;
        }

        [Fact]
        public void SignInByPasswordTokenTicketAndSecondFactor()
        {
            user.LoginResult lr = NamespaceAPI.LoginToCloud(F.AccessPoint, CloudServerFixture.User, CloudServerFixture.Password);
            Assert.True(lr.Success, lr.Reason);

            // Signing in again with the returned session token must resolve to the same user.
            user.LoginResult byToken = NamespaceAPI.LoginToCloud(F.AccessPoint, lr.SessionToken);
            Assert.True(byToken.Success, byToken.Reason);
            Assert.Equal(lr.UserId, byToken.UserId);

            Directory.CreateDirectory(Path.Combine(F.DataFolder, "tickets"));
            File.WriteAllText(Path.Combine(F.DataFolder, "tickets", "t1"), CloudServerFixture.User);
            Assert.True(NamespaceAPI.LoginToCloudWithTicket(F.AccessPoint, "t1").Success);
            // A ticket works only once; using it again fails.
            Assert.False(NamespaceAPI.LoginToCloudWithTicket(F.AccessPoint, "t1").Success);

            user.LoginResult first = NamespaceAPI.LoginToCloud(F.AccessPoint, CloudServerFixture.User2FA, CloudServerFixture.Password2FA);
            Assert.False(first.Success);
            // The 2FA user's first step fails but yields a SecondAuthToken for sending the code,
            // while the second step takes first.Context; the fixture drops the mailed code into
            // mail/<user>.txt, where the test reads it.
            Assert.True(NamespaceAPIBase.Send2FCodeToEmail(F.AccessPoint, first.SecondAuthToken).Success);
            string code = File.ReadAllText(Path.Combine(F.DataFolder, "mail", CloudServerFixture.User2FA + ".txt"));
            user.LoginResult second = NamespaceAPI.SecondStepAuth(F.AccessPoint, first.Context, code);
            Assert.True(second.Success, second.Reason);
            Assert.False(string.IsNullOrEmpty(second.SessionToken));
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersReason()
        {
            user.LoginResult lr = NamespaceAPI.LoginToCloud(F.AccessPoint, CloudServerFixture.User, "wrong");
            Assert.False(lr.Success);
            Assert.Equal("Invalid user name or password", lr.Reason);
        }
    }
}

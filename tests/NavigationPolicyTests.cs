/*
 * Checks the URL rules of Program against fixed inputs. Trusted must accept the three hosts over
 * https in any letter case, with or without an explicit :443 and a fragment. It must refuse plain
 * http, another port, user info, a lookalike host ending, a file URL and a bare host name.
 * TrustedBlob and ExternalHttps get the same yes-or-no treatment.
 */
using Xunit;

public class NavigationPolicyTests
{
    [Fact]
    public void TrustedTakesOnlyTheThreeHostsOnHttpsPort443WithoutUserInfo()
    {
        foreach (string url in new[] { "https://pulmosight.example/#analyze", "https://WWW.PulmoSight.example/", "https://Studio.Workspace.Example:443/qa" })
            Assert.True(Program.Trusted(url), url);
        foreach (string url in new[] { "http://studio.workspace.example/", "https://studio.workspace.example:444/", "https://user@pulmosight.example/",
            "https://pulmosight.example.example.org/", "file:///C:/Windows/win.ini", "pulmosight.example" })
            Assert.False(Program.Trusted(url), url);

        // A blob URL passes only when the origin inside it is trusted, and a plain https URL is
        // not a blob.
        Assert.True(Program.TrustedBlob("blob:https://studio.workspace.example/qa"));
        Assert.False(Program.TrustedBlob("blob:https://example.org/qa"));
        Assert.False(Program.TrustedBlob("https://studio.workspace.example/qa"));

        Assert.True(Program.ExternalHttps("https://www.example.org/"));
        Assert.False(Program.ExternalHttps("https://user@www.example.org/"));
        Assert.False(Program.ExternalHttps("http://www.example.org/"));
        Assert.False(Program.ExternalHttps("ms-settings:"));
    }
}

using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using QuaraNo.Common.Mail;
using Xunit;

namespace QuaraNo.Common.Mail.Tests;

public class SettingsTests
{
    [Fact]
    public void ReadsSmtpSectionByPropertyAndAttributeNames()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["smtp:hostname"] = "mail.example.test",
            ["smtp:Port"] = "2525",
            ["smtp:UseSSL"] = "true",
            ["smtp:allow-ntlm"] = "true",
            ["smtp:AllowXOAuth2"] = "true",
        }).Build();

        var settings = new SmtpSettings(configuration);

        Assert.Equal("mail.example.test", settings.Hostname);
        Assert.Equal(2525, settings.Port);
        Assert.True(settings.UseSSL);
        Assert.True(settings.AllowNtlm);
        // The attribute's name is the key, and its default stands where that key is absent.
        Assert.False(settings.AllowXOAuth2);
        Assert.Null(settings.Username);
    }
}

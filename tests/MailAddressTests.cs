using System.Collections.Generic;
using System.Net.Mail;
using Xunit;

namespace QuaraNo.Common.Mail.Tests;

public class MailAddressTests
{
    [Fact]
    public void AddListSkipsBlankEntriesAndNamesBareAddresses()
    {
        var collection = new MailAddressCollection();

        collection.AddList(new List<string> { null, "  ", " anna@example.test ", "Bob <bob@example.test>" });
        collection.AddList(null);

        Assert.Equal(2, collection.Count);
        Assert.Equal("anna", collection[0].DisplayName);
        Assert.Equal("anna@example.test", collection[0].Address);
        Assert.Equal("Bob", collection[1].DisplayName);
    }

    [Fact]
    public void HostOfAnAddress()
    {
        Assert.Equal("example.test", "Anna <anna@example.test>".ParseEmailAdressAsHostname());
    }
}

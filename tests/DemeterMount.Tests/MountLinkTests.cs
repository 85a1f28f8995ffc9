/*
 * Checks that MountLink.Parse turns a custom-scheme link into an endpoint, credentials and a
 * normalized root, and that it throws ArgumentException for each malformed form.
 */
using DemeterMount.Windows;

namespace DemeterMount.Tests;

public class MountLinkTests
{
    [Fact]
    public void Parse_reads_the_endpoint_credentials_and_normalized_path()
    {
        // Query values are percent-decoded, so k%2B1 becomes k+1 and the path becomes /a//b/,
        // which is then normalized to /a/b; a host with no port gets https on port 50000, while an
        // explicit port is kept.
        MountLink link = MountLink.Parse("renvoto-mount://open?host=files.example&key=k%2B1&secret=s&path=%2Fa%2F%2Fb%2F&temporary=true");

        Assert.Equal(new Uri("https://files.example:50000/"), link.Endpoint);
        Assert.Equal(("k+1", "s", "/a/b"), (link.Key, link.Secret, link.Root));
        Assert.Equal(8443, MountLink.Parse("renvoto-mount://open?host=files.example:8443&key=k&secret=s&temporary=true").Endpoint.Port);
    }

    [Theory]
    [InlineData("renvoto-mount://open?host=x")]
    [InlineData("https://open?host=x&key=k&secret=s&temporary=true")]
    [InlineData("renvoto-mount://open?host=x&key=k&secret=s&temporary=false")]
    [InlineData("renvoto-mount://open?host=x&key=%20&secret=s&temporary=true")]
    [InlineData("renvoto-mount://open?host=x/y&key=k&secret=s&temporary=true")]
    [InlineData("renvoto-mount://open?host=x&key=k&secret=s&temporary=true&path=/a/../b")]
    [InlineData("renvoto-mount://open?host=x&key=k&secret=s&temporary=true&host=y")]
    [InlineData("renvoto-mount://open?host=x&key=k&secret=s&temporary=true&extra=1")]
    [InlineData("renvoto-mount://open?host=x&key=k%4&secret=s&temporary=true")]
    public void Parse_refuses_a_bad_link(string value) => Assert.Throws<ArgumentException>(() => MountLink.Parse(value));
}

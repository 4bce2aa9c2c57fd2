using Galnolio.Shared;
using Xunit;

namespace Galnolio.Tests;

/// <summary>Runs only where the Galnolio web stand-in (stubs/GalnolioWebStub) is up and trusted: .ci/run starts it
/// on 127.0.0.1 and exports its address, code and SSL_CERT_FILE.</summary>
public sealed class WebStubFactAttribute : FactAttribute
{
    public WebStubFactAttribute() { if (WebStubTests.Server is null) Skip = "web stand-in not running (bash .ci/run starts it)"; }
}

public class WebStubTests
{
    internal static readonly string? Server = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_SERVER");
    internal static readonly string Parent = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_PARENT") ?? "";
    internal static readonly string Code = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_CODE") ?? "";

    [WebStubFact]
    public async Task EnrollWithCodeThenWrongCodeIsRefusedWithTheServersMessage()
    {
        var connector = new ServerConnector();
        var refused = await Assert.ThrowsAnyAsync<IOException>(() => connector.EnrollAsync(Server!, "FFFFF-FFFFF-FFFFF-FFFFF", "아이 PC"));
        Assert.Equal("등록 코드가 올바르지 않거나 만료되었습니다. 새 코드를 발급해 주세요.", refused.Message);

        var connection = await connector.EnrollAsync(Server!, Code, "아이 PC");

        Assert.Equal(new Uri(Server!).AbsoluteUri, connection.ServerUrl);
        ServerConnector.ValidateConnection(connection);
    }

    [WebStubFact]
    public async Task CheckAnswersForTheTokensDeviceAndRefusesAnUnknownToken()
    {
        var connector = new ServerConnector();
        var connection = await connector.EnrollAsync(Server!, Code, "아이 PC");

        var checkedConnection = await connector.CheckAsync(connection with { ServerVersion = "" });

        Assert.Equal(connection.DeviceId, checkedConnection.DeviceId);
        Assert.Equal(connection.ServerVersion, checkedConnection.ServerVersion);
        Assert.NotNull(checkedConnection.LastCheckedAt);
        var refused = await Assert.ThrowsAnyAsync<IOException>(() => connector.CheckAsync(connection with { DeviceToken = new string('x', 43) }));
        Assert.Equal("서버에서 장치 인증을 거부했습니다. 웹에서 연결 상태를 확인해 주세요.", refused.Message);
    }
}

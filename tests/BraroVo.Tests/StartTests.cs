using Xunit;

namespace BraroVo.Tests;

[Collection("ui")]
public class StartTests
{
    [Fact]
    public void FirstStartShowsSplashProgressThenSchoolPicker()
    {
        using var app = new App();
        app.Page("{\"cmd\":\"ready\"}");
        var splash = app.View("splash");
        Assert.True(Json.Bool((System.Collections.Generic.Dictionary<string, object>)splash["data"], "generic"));
        Assert.Equal(18L, Json.Long(app.Post("boot"), "percent"));
        Assert.Equal("Prêt", Json.Str(app.Post("boot", d => Json.Long(d, "percent") == 100), "label"));
        app.View("picker");
    }
}

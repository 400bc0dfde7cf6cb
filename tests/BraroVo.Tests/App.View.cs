/*
 * Adds to the partial App test driver a View() that returns whatever Field<string> gives for the
 * name "view", so a test can read the screen now shown without waiting for a posted message.
 */
namespace BraroVo.Tests;

public sealed partial class App
{
    public string View() { return Field<string>("view"); }
}

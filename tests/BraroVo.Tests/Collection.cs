/*
 * Turns off parallel test runs for the whole assembly and defines the "ui" collection that the UI
 * test classes join, so they run one after another.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroVo.Tests;

[CollectionDefinition("ui")]
public class UiCollection { }

// The program's window and settings are process-wide (Mono's Windows Forms runs one UI driver),
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The tests point LocalApplicationData (XDG_DATA_HOME) and the server settings at per-test
// folders and a local stand-in through process-wide environment variables, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

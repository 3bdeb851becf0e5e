// The tests start servers on fixed ports of this machine, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Several tests run hosts, devices and planners against the clock; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One driver device stand-in, one ring and the fixed UDP ports are shared by the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

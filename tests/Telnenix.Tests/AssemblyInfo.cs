using Xunit;

// The socket monitor's port (12000) and the RTD pipes have fixed names, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

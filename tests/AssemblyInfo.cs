using Xunit;

// Every part points the static OfficeConstants.apiEndPointDomain at its own backend replacement: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

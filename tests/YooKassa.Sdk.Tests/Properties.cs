using Xunit;

// The plug-in's context, settings file and local cache are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

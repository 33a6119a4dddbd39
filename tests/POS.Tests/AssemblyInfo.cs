// Tests share process-wide settings (POS_LICENSE_URL, the local app-data folder, port 5050), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

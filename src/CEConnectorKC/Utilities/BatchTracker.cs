//This class is just to help keep track of what's in a batch
internal class BatchTracker
{
    public int MessagesInBatch { get; set; }
    public string BatchClass { get; set; }
    public string BatchNameNoCurrDateTime { get; set; }
    public long BatchId { get; set; }

    public BatchTracker(long batchId, string batchClass, string batchNameNoCurrDateTime)
    {
        BatchId = batchId;
        BatchClass = batchClass;
        BatchNameNoCurrDateTime = batchNameNoCurrDateTime;
        MessagesInBatch = 1;
    }
}

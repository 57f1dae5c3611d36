/*
 * Pairs one item of type DataType with a settable BatchStatus; the item is fixed at construction.
 */
namespace ByMeConfigurator.Common.Model
{
    public class BatchItem<DataType>
    {
        public BatchStatus Status { get; set; }

        public DataType Item { get; private set; }

        public BatchItem(DataType item)
        {
            this.Item = item;
        }
    }
}

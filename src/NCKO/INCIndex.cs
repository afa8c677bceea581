/*
 * A one-operation service contract: a DataSet request goes in and a DataSet reply comes back.
 */
using System.Data;
using System.ServiceModel;

namespace NCKO
{
    [ServiceContract]
    public interface INCIndex
    {
        [OperationContract]
        DataSet GetServiceData(DataSet param);
    }
}

// STAND-IN: MagiCAD's COM interop types (MagiComSrv), with only the methods that MagiCOM calls.
// Interfaces only: MagiCAD itself is not rebuilt, and nothing can attach to it on this machine.
namespace MagiComSrv
{
    public interface IMagiCAD201104
    {
        string getLastError();
        int getVersion();
        int getPartAtt(string partHandle, string attName, out string attrValue);
        int setPartAtt(string partHandle, string attName, string attrValue);
        int getPartAttPoint(string partHandle, string attName, out double x, out double y, out double z);
        int setPartAttPoint(string partHandle, string attName, double x, double y, double z);
        int getPartAttDouble(string partHandle, string attName, out double attrValue);
        int setPartAttDouble(string partHandle, string attName, double attrValue);
        int createPart(string xmlParams, out string partHandle);
        int selectPart(string xmlParams, out string handleList);
        int createConnectionStub(string xmlParams, out string partHandle);
        int setBinVariableSize(int iVar, int sizeInBytes);
        int setBinVariableData(int iVar, int offsetInBytes, string hexData);
        int freeBinVariable(int iVar);
        int manageProductData(string xmlParams);
        int erasePart(string xmlParams);
        int movePart(string xmlParams);
        int manageCalculationDatabase(string xmlParams, out string xmlResults);
        int selectProduct(string xmlParams);
        int calculate(string xmlParams);
    }

    public interface IMagiCAD202107 : IMagiCAD201104
    {
        int getProductQpdStreamAsBase64(out string datasetQpdStreamBase64);
    }
}

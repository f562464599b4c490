/*
 * Contract for saving one object to a fixed file path and reading it back.
 */
namespace Dalvitec.OPC.Configuration.Contracts;

public interface IObjectFileWriter<T>
{
    string ObjectSavePath { get; }
    void Write(T objectInstance);
    T Read(bool deleteFile = false);
}

/*
 * One device's row from the mobility database; the read calls add these to their caller's list.
 */
namespace ManagedSqlite;

public class mobility_param_t
{
    public int deviceID;

    public ushort system;

    public ushort systemConfig;

    public uint leDomainIP;

    public ushort leDomainPort;

    public ushort siteId;

    public ushort slotNum;

    public ushort slotType;

    public int peerId;
}

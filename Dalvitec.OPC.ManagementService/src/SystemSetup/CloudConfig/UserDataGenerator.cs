using System;
using System.Net;
using System.Text;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.IMAPI2;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup.CloudConfig;

/// <summary>
/// Builds the cloud-init NoCloud seed disc. Cloud-init finds it by the cidata volume label and
/// reads meta-data, user-data and network-config from it.
/// </summary>
public class UserDataGenerator
{
    /// <summary>
    /// Cloud-init cidata volume name
    /// </summary>
    private const string VOLUME_NAME = "cidata";

    /// <summary>
    /// File path for cidata meta-data file
    /// </summary>
    private const string META_DATA_FILE_PATH = "meta-data";

    /// <summary>
    /// File path for cidata user-data file
    /// </summary>
    private const string USER_DATA_FILE_PATH = "user-data";

    /// <summary>
    /// File path for cidata network-config file
    /// </summary>
    private const string NETWORK_CONFIG_FILE_PATH = "network-config";

    /// <summary>
    /// Cloud-init user-data file header
    /// </summary>
    private const string USER_DATA_HEADER = "#cloud-config";

    /// <summary>
    /// Cloud-init user-data write_files section
    /// </summary>
    private const string USER_DATA_WRITE_FILES =
    "\r\nupdates:\r\n  network:\r\n    when: ['boot']\r\n\r\nwrite_files:\r\n";

    /// <summary>
    /// Cloud-init user-data write_files section for API key
    /// </summary>
    private const string USER_DATA_API_KEY_FILE =
    "\r\n  - encoding: b64\r\n    content: '{0}'\r\n    owner: root:dalvitec_admin\r\n    path: /opt/dalvitec/data/opc/api-key.txt\r\n    permissions: '0660'\r\n";

    /// <summary>
    /// Cloud-init user-data write_files section for OPC init options
    /// </summary>
    private const string USER_DATA_OPC_INIT_OPTIONS =
    "\r\n  - encoding: b64\r\n    content: '{0}'\r\n    owner: root:dalvitec_admin\r\n    path: /etc/dalvitec-init-options\r\n    permissions: '0660'\r\n";

    /// <summary>
    /// Cloud-init user-data write_files section for OPC Secure Access host
    /// </summary>
    private const string USER_DATA_SECURE_ACCESS_HOST =
    "\r\n  - encoding: b64\r\n    content: '{0}'\r\n    owner: root:dalvitec_admin\r\n    path: /etc/dalvitec-secure-access-host\r\n    permissions: '0660'\r\n";

    /// <summary>
    /// Cloud-init network-config file network section
    /// </summary>
    private const string USER_DATA_NETWORK =
    "\r\nversion: 2\r\nethernets:\r\n  eth0:\r\n    dhcp4: false\r\n    dhcp6: false\r\n    addresses:\r\n      - {0}/{1}\r\n    routes:\r\n      - to: default\r\n        via: {2} \r\n    nameservers:\r\n      addresses: [{3}]\r\n";

    /// <summary>
    /// Cloud-init user-data cloud-config command block
    /// </summary>
    private const string USER_DATA_RUNCMD =
    "\r\nruncmd:\r\n  - [cloud-init-per, once, opc-enable-web-shell, sudo, touch, /etc/dalvitec-enable-web-shell]\r\n  - sudo touch /etc/dalvitec-non-interactive\r\n";

    /// <summary>
    ///     Generates a user data ISO file for appliances to import and configure on first boot.
    /// </summary>
    /// <param name="isoPath">Path to save ISO to</param>
    /// <param name="authToken">OPC API authentication token</param>
    /// <param name="accessHost">Hostname or IP address that users will connect to to access setup wizard</param>
    /// <param name="secureAccessHost">Hostname or IP address that users will connect to to access secure admin interface</param>
    /// <param name="networkIPAllocationStrategy">How the appliance obtains its IP address</param>
    /// <param name="networkIpAddress">Static IP address of the appliance</param>
    /// <param name="networkSubnet">Subnet mask of the appliance network</param>
    /// <param name="networkGateway">Default gateway of the appliance network</param>
    /// <param name="networkDns1">Primary DNS server</param>
    /// <param name="networkDns2">Secondary DNS server</param>
    public static void Generate(
        string isoPath,
        string authToken,
        string accessHost,
        string secureAccessHost,
        IPAllocationStrategy networkIPAllocationStrategy,
        string? networkIpAddress = null,
        string? networkSubnet = null,
        string? networkGateway = null,
        string? networkDns1 = null,
        string? networkDns2 = null)
    {
        Log.Information("Generating iso file: " + isoPath);
        using (ISOFileBuilder isoFileBuilder = new ISOFileBuilder(VOLUME_NAME, isoPath))
        {
            Log.Information("Generating user data string");

            // generate cloud init userdata file string
            string userDataString = USER_DATA_HEADER;

            // Write file section
            userDataString += USER_DATA_WRITE_FILES;

            // API auth token
            if (!string.IsNullOrEmpty(authToken))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(authToken);
                authToken = Convert.ToBase64String(bytes);
                userDataString += string.Format(USER_DATA_API_KEY_FILE, authToken);
            }

            // Init options
            if (!string.IsNullOrEmpty(accessHost))
            {
                byte[] bytes = Encoding.UTF8.GetBytes($"--address {accessHost}");
                string initOptions = Convert.ToBase64String(bytes);
                userDataString += string.Format(USER_DATA_OPC_INIT_OPTIONS, initOptions);
            }

            // Secure access Host
            if (!string.IsNullOrEmpty(secureAccessHost))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(secureAccessHost);
                secureAccessHost = Convert.ToBase64String(bytes);
                userDataString += string.Format(USER_DATA_SECURE_ACCESS_HOST, secureAccessHost);
            }

            // Run cmd section
            userDataString += USER_DATA_RUNCMD;

            // add files to the ISO
            Log.Information("Adding user data file");

            // meta-data must exist even when empty, or the NoCloud source is not recognised.
            isoFileBuilder.Add(META_DATA_FILE_PATH, string.Empty);
            isoFileBuilder.Add(USER_DATA_FILE_PATH, userDataString);

            // Override the network config
            if (networkIPAllocationStrategy == IPAllocationStrategy.STATIC)
            {
                string nameServers = String.Join(",", networkDns1, networkDns2);
                // Reached only for Static, where the address, subnet, gateway and DNS values are
                // expected to be set. IPAddress.Parse throws on a null or malformed subnet.
                string networkConfig = String.Format(USER_DATA_NETWORK, networkIpAddress, ConvertSubNetToCidr(networkSubnet!), networkGateway, nameServers);

                isoFileBuilder.Add(NETWORK_CONFIG_FILE_PATH, networkConfig);
            }

            // Saves ISO to disk
            Log.Information("Building iso file");
            isoFileBuilder.Build();
        }
    }

    private static long ConvertSubNetToCidr(string subnet)
    {
        long bitCount = 0;

        // Break out octets
        IPAddress subnetIP = IPAddress.Parse(subnet);
        byte[] octets = subnetIP.GetAddressBytes();

        foreach (byte octet in octets)
        {
            byte number = octet;
            while (number > 0)
            {
                // Shift right by 1
                bitCount += (number & 1);
                number = (byte)(number >> 1);
            }
        }

        return bitCount;
    }
}

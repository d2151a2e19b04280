/*
 * Defines the option sets used by the EEPROM and MCU programming code: bus access routes per
 * device, byte order, flash operations and their error outcomes, programming modes and status, and
 * MCU command bytes.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    public enum AT24C02_AcessType
    {
        EDOM_HERMON_SMBUS = 0,
        I2C,
        PRIMARY_SMBUS,
        SMBUS_SEC_MCUCARD
    }

    public enum AT24C256_AcessType
    {
        I2C = 0,
        SMBUS_SEC_MCUCARD_PROXY,
        PRIMARY_SMBUS,
        NONE
    }

    public enum DdrVr_AcessType
    {
        USB_I2C_DIRECT_TO_DEVICE = 0
    }

    public enum CONTROLLER_ACCESS
    {
        MCU_CARD_HW_BRIDGE_SECONDARY_BUS = 0,
        USB_TO_I2C_SEC,
        USB_TO_I2C_PRI
    }

    public enum EncodingMode
    {
        LITTLE_ENDIAN = 0,
        BIG_ENDIAN
    }

    /// <summary>
    /// Internal to the assembly, unlike the public enums around it.
    /// </summary>
    enum FlashOperations
    {
        ERASE = 0,
        WRITE,
        READ,
        UNBLOCK,
        READ_CONFIG,
        ERR_CLEAR_FLOW
    }

    enum ErrorHandlerMap
    {
        UNKNOWN_ERROR = 0,
        PROGRAM_ERROR,
        ERASE_ERROR,
        NO_ERRORS
    }

    public enum InterfaceMode
    {
        PCIE = 0,
        I2C,
    }

    public enum SVF_MODE
    {
        SVF = 0,
        VSVF
    }

    public enum ProgrStatus
    {
        WasError = 0,
        ProgDone,
        None
    }

    public enum ProgrammingMode
    {
        EDOM_MCU_SMBUS = 0,
        EDOM_MCU_DEVASYS,
        SINAI_MCU_PCIE
    }


    /// <summary>
    /// Declared with byte as its underlying type, so each command value casts to a single byte
    /// without loss.
    /// </summary>
    enum MCU_COMMANDS : byte
    {
        MCU_WR_CMD = 0xAA,
        MCU_START_CMD = 0xF0,
        MCU_VERIFY_RAMP_MODE_CMD = 0xF4,
        MCU_ERASE_SECTORE_CMD = 0xAB,
        MCU_FINISH_CMD = 0xAC
    }

    /// <summary>
    /// Selects the McuTiny transport: PRIMARY goes through an SMBus interface opened from the host
    /// interface, I2C through a direct I2C connector.
    /// </summary>
    public enum TinyLocation
    {
        PRIMARY,
        I2C
    }
}

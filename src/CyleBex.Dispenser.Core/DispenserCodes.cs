namespace CyleBex.Dispenser;

/// <summary>
/// A K 750 status code. Zero is OK; negative is a communication error; the rest are
/// positive device statuses.
/// </summary>
public static class DispenserCodes
{
    /// <summary>
    /// Zero is the only success value. Everything else, positive or negative, is a failure.
    /// </summary>
    public const int Ok = 0;

    // Device statuses (positive) — PCAPIDLL K 750 Status Code.
    public const int CardBoxEmpty = 160;
    public const int CardBoxFull = 161;
    public const int RetainBoxFull = 162;
    public const int HaveCard = 163;
    public const int HaveNoCard = 164;
    public const int MoveCardTimeout = 165;
    public const int EnterCardTimeout = 166;

    // Communication and driver faults (negative).
    public const int BadCommOpen = -101;
    /// <summary>
    /// The values -101 to -110 are serial port and packet faults. The values -201 to -203 are
    /// parameter, close and address faults.
    /// </summary>
    public const int BadCommSet = -102;
    public const int BadCommRead = -103;
    public const int BadCommWrite = -104;
    public const int AckTimeout = -105;
    public const int EotTimeout = -106;
    public const int PacketTimeout = -107;
    public const int WrongPacketHead = -108;
    public const int WrongPacketLen = -109;
    public const int WrongBcc = -110;
    public const int BadParameter = -201;
    public const int BadCommClose = -202;
    public const int WrongAddress = -203;

    /// <summary>
    /// Any code not listed, positive or negative, is named DeviceError, so the name alone does not
    /// tell which code it was.
    /// </summary>
    public static string Name(int code) => code switch
    {
        0 => nameof(Ok),
        CardBoxEmpty => nameof(CardBoxEmpty),
        CardBoxFull => nameof(CardBoxFull),
        RetainBoxFull => nameof(RetainBoxFull),
        HaveCard => nameof(HaveCard),
        HaveNoCard => nameof(HaveNoCard),
        MoveCardTimeout => nameof(MoveCardTimeout),
        EnterCardTimeout => nameof(EnterCardTimeout),
        BadCommOpen => nameof(BadCommOpen),
        BadCommSet => nameof(BadCommSet),
        BadCommRead => nameof(BadCommRead),
        BadCommWrite => nameof(BadCommWrite),
        AckTimeout => nameof(AckTimeout),
        EotTimeout => nameof(EotTimeout),
        PacketTimeout => nameof(PacketTimeout),
        WrongPacketHead => nameof(WrongPacketHead),
        WrongPacketLen => nameof(WrongPacketLen),
        WrongBcc => nameof(WrongBcc),
        BadParameter => nameof(BadParameter),
        BadCommClose => nameof(BadCommClose),
        WrongAddress => nameof(WrongAddress),
        _ => "DeviceError",
    };

    /// <summary>
    /// The same status in words the guest can act on, for the text channel — which has only
    /// Portuguese and English letters, no symbols.
    /// </summary>
    public static string Message(int code) => code switch
    {
        CardBoxEmpty => "Magazine vazio",
        CardBoxFull => "Magazine cheio",
        RetainBoxFull => "Caixa de rejeito cheia",
        HaveCard => "Já existe cartão no canal",
        HaveNoCard => "Não há cartão no canal",
        MoveCardTimeout => "Movimento do cartão expirou",
        EnterCardTimeout => "Tempo esgotado ao receber o cartão",
        BadCommOpen => "Porta serial não abriu",
        AckTimeout or EotTimeout or PacketTimeout or BadCommRead
            or BadCommWrite => "A dispensadora não respondeu a tempo",
        WrongBcc or WrongPacketHead or WrongPacketLen => "Resposta inválida da dispensadora",
        WrongAddress => "Endereço da dispensadora não confere",
        _ => "Falha da dispensadora",
    };
}

/// <summary>Whether a K 750 answered, and on which serial port.</summary>
public readonly record struct K750Presence(bool Present, string Port);

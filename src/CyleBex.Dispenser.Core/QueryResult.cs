namespace CyleBex.Dispenser;

/// <summary>Resultado de uma consulta de posição: código + 4 bytes do dispositivo.</summary>
public readonly record struct QueryResult(int Code, byte Device, byte Channel, byte Magazine, byte Reject)
{
    /// <summary>
    /// Only code 0 counts as success; the position flags below still read the bytes whatever the
    /// code.
    /// </summary>
    public bool Ok => Code == 0;
    /// <summary>O cartão está no leitor — pronto para gravar.</summary>
    public bool AtReader => Channel == 50;
    /// <summary>O cartão está na boca.</summary>
    public bool AtMouth => Channel == 52;
    /// <summary>Não há cartão em lugar nenhum.</summary>
    public bool ChannelEmpty => Channel == 51;
    /// <summary>O cartão está emperrado → caixa de rejeição / intervenção.</summary>
    public bool Jammed => Channel is 48 or 49;
    /// <summary>Há cartão sob a ponta da antena — leitor ou boca.</summary>
    public bool CardInChannel => AtReader || AtMouth;
}

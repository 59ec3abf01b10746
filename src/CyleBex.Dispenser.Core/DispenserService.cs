/*
 * Runs every hardware operation of a card dispenser through one transport, one at a time. Each
 * public operation checks two things first: the film session must not be running, and the
 * single-permit `_gate` must be free within 5 s. Only then does it connect if needed and run a
 * synchronous body. Dispense pulls a card to the reader, writes and verifies a room key, then
 * expels it. Capture takes in a returned card, checks its key and stay, then erases it and stores
 * it in the magazine. The test message and the film both save the original blocks to a backup
 * before writing, and later write those blocks back. Every result carries a snapshot built from a
 * fresh status query taken after the last move.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyleBex.Dispenser;

public sealed class DispenserService
{
    /// <summary>
    /// Used as the `Written` text in test and film results and status lines; the bytes actually
    /// written come from `CardMessage.Payload()`.
    /// </summary>
    private const string TestMessage = CardMessage.Text;

    private readonly IDispenserTransport _transport;
    /// <summary>
    /// `SaveBackup` returns false when this is null, so the test message and the film both stop
    /// before any block is written.
    /// </summary>
    private readonly ICardBackup? _backup;   // sem backup, gravar é recusado
    /// <summary>
    /// Written only by the film, with the text read after the guest hands the card back; when null,
    /// that save is skipped.
    /// </summary>
    private readonly ILastRead? _lastRead;   // guarda a última leitura feita pela máquina
    /// <summary>
    /// Shared by every public entry point: `IsRunning` makes `RunAsync` and `TestMessageAsync`
    /// answer Busy while a film is in progress, and `TryBegin` lets only one film start.
    /// </summary>
    private readonly FilmSession _film = new();
    /// <summary>
    /// A single permit, so at most one body touches the transport at a time; every holder releases
    /// it in a `finally`. The film holds it through both of its waits, so other calls time out
    /// after 5 s with Busy.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// `backup` and `lastRead` are optional; without a backup, only dispense, capture, read, move
    /// and reset can work.
    /// </summary>
    public DispenserService(IDispenserTransport transport, ICardBackup? backup = null,
        ILastRead? lastRead = null)
    {
        _transport = transport;
        _backup = backup;
        _lastRead = lastRead;
    }

    /// <summary>
    /// Takes neither `_gate` nor the film check, so it can call `Connect` while another operation
    /// is using the transport. The port is reported only when the transport ends up open.
    /// </summary>
    public Task<K750Presence> K750PresentAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            if (!_transport.IsOpen)
                _transport.Connect();
            return new K750Presence(_transport.IsOpen, _transport.IsOpen ? _transport.Port : null);
        }, cancellationToken);

    /// <summary>
    /// Success needs both a connection and a good query. Otherwise the snapshot's query code and
    /// error are used, falling back to NotConnected when the snapshot has none.
    /// </summary>
    public Task<OperationResult> StatusAsync(CancellationToken cancellationToken) =>
        RunAsync("status", null, cancellationToken, () =>
        {
            // A single query produces both the reported status and the ok/fail decision.
            var s = ReadSnapshot();
            return s.Connected && s.QueryOk
                ? new OperationResult { Ok = true, Operation = "status", Status = s }
                : OperationResult.Fail("status", s.QueryCode ?? "NotConnected", s.QueryError ?? "Dispensadora indisponível", s);
        });

    /// <summary>
    /// `guest` is passed through to the key text; a blank `room` dispenses a card without writing
    /// to it.
    /// </summary>
    public Task<OperationResult> DispenseAsync(string room, CancellationToken cancellationToken, string? guest = null) =>
        RunAsync("dispense", room, cancellationToken, () => Dispense(room, guest));

    /// <summary>
    /// The card must already be at the reader; see `Read` for what happens when it cannot be read.
    /// </summary>
    public Task<OperationResult> ReadAsync(CancellationToken cancellationToken) =>
        RunAsync("read", null, cancellationToken, Read);

    /// <summary>
    /// Needs a card somewhere in the channel; `MovePresentCard` rejects an empty or jammed channel
    /// before moving.
    /// </summary>
    public Task<OperationResult> EjectAsync(CancellationToken cancellationToken) =>
        RunAsync("eject", null, cancellationToken, () => MovePresentCard("eject", CardMoves.ToMouth));

    /// <summary>
    /// Same checks as eject, but the card is sent into the magazine instead of the mouth.
    /// </summary>
    public Task<OperationResult> ReturnAsync(CancellationToken cancellationToken) =>
        RunAsync("return", null, cancellationToken, () => MovePresentCard("return", CardMoves.ToMagazine));

    // Recolhe o cartão que o hóspede devolve na máquina: confere o quarto e a
    // estadia gravados nele e devolve na saída, com a chave intacta, cartões
    // ilegíveis, sem chave do hotel ou de outra estadia.
    public Task<OperationResult> CaptureAsync(CancellationToken cancellationToken,
        TimeSpan? insertWait = null, TimeSpan? readPause = null,
        System.Collections.Generic.IReadOnlyList<string>? expectedRooms = null,
        string? expectedGuest = null, bool hold = false) =>
        RunAsync("capture", null, cancellationToken,
            () => Capture(cancellationToken,
                insertWait ?? TimeSpan.FromSeconds(90),
                readPause ?? TimeSpan.FromMilliseconds(400), expectedRooms, expectedGuest, hold));

    // Segunda perna de uma leitura em duas etapas: o cartão já foi lido e está
    // parado em frente ao leitor. Confere a chave uma segunda vez e apaga+recolhe;
    // se a leitura falhar, o cartão volta para a saída.
    public Task<OperationResult> CommitCaptureAsync(CancellationToken cancellationToken) =>
        RunAsync("capture", null, cancellationToken,
            () => CommitHeld(TimeSpan.FromMilliseconds(400)));

    /// <summary>
    /// Same checks as eject; the card goes to the reject bin.
    /// </summary>
    public Task<OperationResult> RejectAsync(CancellationToken cancellationToken) =>
        RunAsync("reject", null, cancellationToken, () => MovePresentCard("reject", CardMoves.ToReject));

    /// <summary>
    /// Runs the device reset only; it does not look at the channel first.
    /// </summary>
    public Task<OperationResult> ResetAsync(CancellationToken cancellationToken) =>
        RunAsync("reset", null, cancellationToken, Reset);

    /// <summary>
    /// Reads the film state without taking `_gate`, so it answers even while the film holds the
    /// transport.
    /// </summary>
    public FilmStatus FilmStatus() => _film.Snapshot();

    /// <summary>
    /// Takes no gate itself; the background run takes `_gate`. If another operation keeps the gate
    /// longer than 5 s, the film that just began ends as failed with "Dispensadora ocupada".
    /// </summary>
    public FilmStatus StartFilm(TimeSpan? removeWait = null, TimeSpan? returnWait = null)
    {
        // A film already running is not restarted; the caller gets its current state.
        if (!_film.TryBegin())
            return _film.Snapshot();

        // Defaults: 90 s to take the card from the mouth and 5 minutes to bring it back to the
        // reader.
        var remove = removeWait ?? TimeSpan.FromSeconds(90);
        var back = returnWait ?? TimeSpan.FromMinutes(5);

        // Runs in the background and is not awaited; `RunFilm` catches exceptions from the film
        // steps and records them in the film state.
        _ = Task.Run(() => RunFilm(remove, back));
        return _film.Snapshot();
    }

    // Prova a gravação de ponta a ponta: puxa um cartão, escreve, relê e põe
    // o original de volta antes de recolhê-lo ao magazine.
    public async Task<CardMessageResult> TestMessageAsync(CancellationToken cancellationToken)
    {
        // Same Busy rules as `RunAsync`, but the failure is shaped as a `CardMessageResult`.
        if (_film.IsRunning)
            return CardMessageResult.Fail("Busy", "Dispensadora ocupada");

        // If the token is cancelled while waiting, `WaitAsync` throws `OperationCanceledException`
        // instead of returning Busy.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
            return CardMessageResult.Fail("Busy", "Dispensadora ocupada");

        try
        {
            if (!_transport.IsOpen)
                _transport.Connect();

            return WriteAndRestoreOneCard();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tries up to three cards. Example: attempt 1 fails to write and its card reaches the bin
    /// (discarded = true), attempt 2 succeeds, so attempt 2's result is returned. If all three are
    /// discarded, the last failure's status is attached to a final Defective result.
    /// </summary>
    private OperationResult Dispense(string room, string? guest)
    {
        OperationResult? last = null;
        // Cartão com defeito de gravação vai para a lixeira e é trocado por um
        // novo na hora, até três vezes, antes de chamar o atendimento.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // `discarded` becomes true only when a card failed reading or writing and the move to
            // the reject bin returned 0.
            var result = EmitirUmCartao(room, guest, out var discarded);
            if (result.Ok)
                return result;
            // A failure that left the card out of the trash is final, and its own result is
            // returned, so a card stuck in the channel is not hidden behind an earlier Defective.
            if (!discarded)
                return result;
            // Kept only so the final Defective result can carry the most recent machine status.
            last = result;
        }
        return new OperationResult
        {
            Operation = "dispense",
            Code = "Defective",
            Error = "Os cartões puxados estão com defeito e foram para a lixeira. Chame o atendimento presencial.",
            Room = room,
            Status = last?.Status
        };
    }

    /// <summary>
    /// Issues one card: query, clear a jam, pull a card to the reader unless one is already there,
    /// read the UID, write and verify the key, expel. `tentarOutro` starts false, so every early
    /// return counts as final for `Dispense`.
    /// </summary>
    private OperationResult EmitirUmCartao(string room, string? guest, out bool tentarOutro)
    {
        tentarOutro = false;
        if (!_transport.IsOpen)
            return Offline("dispense", room);

        // This query's flags drive every branch below; a failed query ends the attempt with the
        // device's own code.
        var query = _transport.Query();
        if (!query.Ok)
            return OperationResult.Fail("dispense", DispenserCodes.Name(query.Code), DispenserCodes.Message(query.Code),
                ReadSnapshot(), room);

        // Cartão atolado vai para a lixeira; se o canal não liberar, chama o
        // atendimento presencial.
        if (query.Jammed)
        {
            // The move result is not checked; the follow-up query alone decides whether the
            // channel cleared.
            _transport.Move(CardMoves.ToReject);
            query = _transport.Query();
            if (!query.Ok || query.Jammed)
                return OperationResult.Fail("dispense", "NeedsAttendant",
                    "O cartão atolado foi enviado para a lixeira, mas o canal não liberou. Chame o atendimento presencial.",
                    ReadSnapshot(), room);
        }

        // A card already at the mouth is reported as success without reading or writing it. That
        // result has no Uid and no Written text.
        if (query.AtMouth)
            return new OperationResult { Ok = true, Operation = "dispense", Room = room, Status = ReadSnapshot() };

        // A card already at the reader is used as it is; a card is pulled from the magazine only
        // when none is there.
        if (!query.AtReader)
        {
            if (!query.ChannelEmpty)
                return OperationResult.Fail("dispense", "HaveCard", "Já existe cartão no canal", ReadSnapshot(), room);
            // A device byte other than 0x30 is reported as NotIdle, and a magazine byte equal to
            // 0x30 as CardBoxEmpty, before any move is tried.
            if (query.Device != 0x30)
                return OperationResult.Fail("dispense", "NotIdle", "Dispensadora não está ociosa", ReadSnapshot(), room);
            if (query.Magazine == 0x30)
                return OperationResult.Fail("dispense", "CardBoxEmpty", "Magazine vazio", ReadSnapshot(), room);

            // Move 0x30 leva o cartão do magazine à posição de leitura.
            var move = _transport.Move(CardMoves.ToReader);
            // The move's return code alone is not trusted; the card must be seen at the reader by
            // a good query.
            var pos = _transport.Query();
            if (move != 0 || !pos.Ok || !pos.AtReader)
            {
                // Tries to put a card left half-way back into the magazine before reporting the
                // failure.
                RecoverToMagazineIfCardPresent();
                // If the move reported an error, its code is used. Otherwise a failed query
                // supplies its own code. A good query that simply shows no card at the reader maps
                // to MoveCardTimeout.
                var code = move != 0 ? move : (pos.Ok ? DispenserCodes.MoveCardTimeout : pos.Code);
                var message = move != 0 || !pos.Ok
                    ? DispenserCodes.Message(code)
                    : "Cartão não chegou na posição de leitura";
                return OperationResult.Fail("dispense", DispenserCodes.Name(code), message, ReadSnapshot(), room);
            }
        }

        string uid;
        try
        {
            // A card whose UID cannot be read is treated as defective and sent to the bin, which
            // allows `Dispense` to try another card.
            uid = _transport.ReadUid();
        }
        catch (DispenserReadException)
        {
            return CartaoDefeituosoNaGravacao(room,
                "Este cartão não pôde ser lido na gravação e foi para a lixeira.", out tentarOutro);
        }

        string? messageText = null;
        // With a blank or whitespace room nothing is written, and `Written` stays null in the
        // success result.
        if (!string.IsNullOrWhiteSpace(room))
        {
            messageText = CardMessage.KeyText(room, guest);
            try
            {
                // The expected bytes are built from the same text that is later reported as
                // `Written`.
                var expected = CardMessage.PayloadFor(messageText);
                GravarEConferir(expected, "A leitura não confere com a chave gravada");

                // Confere também que o quarto lido é o quarto gravado.
                var lido = CardMessage.RoomOf(CardMessage.ReadText(ReadMessageBlocks()));
                if (lido != CardMessage.SanitizeRoom(room))
                    throw new DispenserReadException(DispenserCodes.BadParameter, "O quarto lido no cartão não é o quarto gravado");
            }
            catch (DispenserReadException)
            {
                return CartaoDefeituosoNaGravacao(room,
                    "Este cartão não aceitou a gravação e foi para a lixeira.", out tentarOutro);
            }
        }

        // The card is expelled only after the write has been verified, or right after the UID read
        // when there was nothing to write.
        var expel = _transport.Move(CardMoves.ToMouth);
        var status = ReadSnapshot();
        // The key is already written at this point, so the failure still carries the card's Uid.
        if (expel != 0)
            return OperationResult.Fail("dispense", DispenserCodes.Name(expel),
                DispenserCodes.Message(expel) + ". O cartão não foi entregue", status, room) with { Uid = uid };

        return new OperationResult
        {
            Ok = true, Operation = "dispense", Uid = uid, Room = room, Written = messageText, Status = status
        };
    }

    // O cartão que falhou na gravação vai para a lixeira; só então a emissão
    // pode tentar outro.
    private OperationResult CartaoDefeituosoNaGravacao(string room, string mensagem, out bool tentarOutro)
    {
        // Sending the card to the bin is the only step that can allow a retry; a failed move means
        // the bad card is still in the machine.
        var discard = _transport.Move(CardMoves.ToReject);
        tentarOutro = discard == 0;
        if (!tentarOutro)
            return OperationResult.Fail("dispense", "NeedsAttendant",
                "O cartão está com defeito e não foi para a lixeira. Chame o atendimento presencial.",
                ReadSnapshot(), room);

        // Reaches `Dispense` with `tentarOutro` true, so this Defective result is replaced if a
        // later card succeeds.
        return OperationResult.Fail("dispense", "Defective", mensagem, ReadSnapshot(), room);
    }

    /// <summary>
    /// First brings the channel to a known state: it draws a stray or jammed card to the reader, or
    /// resets a non-idle device with an empty channel. Then it gets the guest's card to the reader,
    /// reads its key, checks the stay, and then holds, or erases and stores the card.
    /// </summary>
    private OperationResult Capture(CancellationToken cancellationToken, TimeSpan insertWait, TimeSpan readPause,
        System.Collections.Generic.IReadOnlyList<string>? expectedRooms, string? expectedGuest, bool hold)
    {
        if (!_transport.IsOpen)
            return Offline("capture");

        var startQuery = _transport.Query();
        if (!startQuery.Ok)
            return OperationResult.Fail("capture", DispenserCodes.Name(startQuery.Code),
                DispenserCodes.Message(startQuery.Code), ReadSnapshot());

        // A jam, or a card in the channel that is neither at the reader nor at the mouth, is first
        // drawn to the reader. Anything that still does not arrive there goes to the bin as
        // defective.
        if (startQuery.Jammed || (!startQuery.ChannelEmpty && !startQuery.AtReader && !startQuery.AtMouth))
        {
            _transport.Move(CardMoves.ToReader);
            startQuery = _transport.Query();
            if (!startQuery.Ok || !startQuery.AtReader)
                return DescartarComDefeito("", null, null);
        }
        else if (!startQuery.AtReader && !startQuery.AtMouth && startQuery.ChannelEmpty && startQuery.Device != 0x30)
        {
            _transport.Reset();
            startQuery = _transport.Query();
            // `&&` binds tighter than `||`, so this fails when the query fails or when the device
            // is still not idle with an empty channel.
            if (!startQuery.Ok || !startQuery.AtReader && !startQuery.AtMouth && startQuery.ChannelEmpty
                && startQuery.Device != 0x30)
                return OperationResult.Fail("capture", "NeedsAttendant",
                    "A máquina não liberou o canal. Chame o atendimento presencial.", ReadSnapshot());
        }

        // Records whether FC8 was sent, so the `finally` sends BG only in that case.
        var armedMouth = false;
        try
        {
            // A card drawn to the reader above skips the whole insertion step.
            if (!startQuery.AtReader)
            {
                // Cartão colocado na boca manualmente: 0x30 o leva ao leitor.
                if (startQuery.AtMouth)
                {
                    // The draw must both return 0 and leave the card seen at the reader; otherwise
                    // the guest is asked to take it out.
                    var draw = _transport.Move(CardMoves.ToReader);
                    var pos = _transport.Query();
                    if (draw != 0 || !pos.Ok || !pos.AtReader)
                        return OperationResult.Fail("capture", "NeedsAttendant",
                            "Não foi possível ler o cartão na saída. Retire-o e insira o cartão desta estadia. " +
                            "Se ele não sair, chame o atendimento presencial.", ReadSnapshot());
                }
                else if (!startQuery.ChannelEmpty)
                {
                    // Reached only when the reset above left a card in the channel away from both
                    // the reader and the mouth.
                    return DescartarComDefeito("", null, null);
                }
                else if (startQuery.Device != 0x30)
                {
                    return OperationResult.Fail("capture", "NeedsAttendant",
                        "A máquina não liberou o canal. Chame o atendimento presencial.", ReadSnapshot());
                }
                else
                {
                    // FC8 abre a boca para o hóspede inserir o cartão; o comando
                    // é repetido a cada 4 s enquanto a espera durar.
                    _transport.SendCommand("FC8");
                    // Set before waiting, so BG is sent even if the wait times out or is
                    // cancelled.
                    armedMouth = true;
                    // Example: polls run every 200 ms, and FC8 is sent again once 4 s have passed
                    // since the last send, which is roughly every 20 polls.
                    var armed = DateTime.UtcNow;
                    if (!WaitFor(insertWait, q => q.AtReader, whileWaiting: () =>
                    {
                        if (DateTime.UtcNow - armed < TimeSpan.FromSeconds(4))
                            return;
                        _transport.SendCommand("FC8");
                        armed = DateTime.UtcNow;
                    }, cancellationToken: cancellationToken))
                        return OperationResult.Fail("capture",
                            cancellationToken.IsCancellationRequested ? "Cancelled" : "EnterCardTimeout",
                            cancellationToken.IsCancellationRequested ? "Recolhimento cancelado" :
                            "O cartão não foi inserido a tempo", ReadSnapshot());
                }
            }

            // A leitura tem que ser o cartão desta estadia; vazio, de outro hotel
            // ou de outra estadia é devolvido na saída sem encostar na chave.
            if (!TryReadIssuedKey(readPause, out var uid, out var text, out var readError))
                return DevolverSemApagar(uid, text, null, "Unreadable",
                    "Não foi possível ler este cartão. Ele voltou para a saída.",
                    "Não foi possível ler este cartão e ele não voltou para a saída.");

            // The decoded room comes from the text read off the card, not from the caller's
            // expected rooms.
            var room = CardMessage.RoomOf(text);
            // A readable card without a room in its text is sent back out; its blocks are never
            // written.
            if (room is null)
                return DevolverSemApagar(uid, text, null, "NotHotelKey",
                    "Este cartão não tem chave do hotel. Ele foi devolvido na saída.",
                    "Este cartão não tem chave do hotel e não voltou para a saída.");

            // A hotel key for a different stay goes back to the mouth with its key left in place.
            if (!CardMessage.StayMatches(text, expectedRooms, expectedGuest))
                return DevolverSemApagar(uid, text, room, "WrongStay",
                    "Este cartão é de outra estadia. Ele foi devolvido na saída, sem apagar a chave.",
                    "Este cartão é de outra estadia e não voltou para a saída.");

            // Leaves the card at the reader with its key intact; `CommitCaptureAsync` later
            // re-checks and erases it.
            if (hold)
                return new OperationResult
                {
                    Ok = true, Operation = "capture", Code = "Held",
                    Uid = uid, Room = room, Written = text, Status = ReadSnapshot()
                };

            // Only a card that passed the read, hotel-key and stay checks is erased.
            return ApagarEGuardar(uid, text, room);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns and the held result.
            if (armedMouth)
                _transport.SendCommand("BG");
        }
    }

    // Etapa 2 da leitura em duas etapas: o hóspede confirmou o quarto exibido
    // e o cartão está parado em frente ao leitor. Re-confere a chave (o cartão
    // pode ter saído nesse meio tempo) e só então apaga e recolhe.
    private OperationResult CommitHeld(TimeSpan readPause)
    {
        // Runs the same reader checks as `Capture`, but does not call `StayMatches` again; it only
        // requires a readable hotel key.
        if (!_transport.IsOpen)
            return Offline("capture");

        var query = _transport.Query();
        if (!query.Ok)
            return OperationResult.Fail("capture", DispenserCodes.Name(query.Code),
                DispenserCodes.Message(query.Code), ReadSnapshot());

        // If the card was removed between the two steps, nothing is moved and NotAtReader is
        // returned.
        if (!query.AtReader)
            return OperationResult.Fail("capture", "NotAtReader",
                "O cartão conferido não está mais na máquina.", ReadSnapshot());

        // A read that fails or decodes no room sends the card back to the mouth without writing to
        // it.
        if (!TryReadIssuedKey(readPause, out var uid, out var text, out var error))
            return DevolverSemApagar(uid, text, null, "Unreadable",
                "Não foi possível ler este cartão. Ele voltou para a saída.",
                "Não foi possível ler este cartão e ele não voltou para a saída.");

        var room = CardMessage.RoomOf(text);
        if (room is null)
            return DevolverSemApagar(uid, text, null, "NotHotelKey",
                "Este cartão não tem chave do hotel. Ele foi devolvido na saída.",
                "Este cartão não tem chave do hotel e não voltou para a saída.");

        return ApagarEGuardar(uid, text, room);
    }

    /// <summary>
    /// Erases the key by writing the blank payload, with retries. It then checks that no room
    /// decodes any more, and stores the card in the magazine. `Written` carries the erased text so
    /// the caller sees which key was removed.
    /// </summary>
    private OperationResult ApagarEGuardar(string uid, string previous, string room)
    {
        try
        {
            var blank = CardMessage.PayloadFor("");
            GravarEConferir(blank, "A leitura ainda contém a chave");
            // The byte comparison inside `GravarEConferir` is followed by a decoded check, so a
            // card that still yields a room counts as not erased.
            if (CardMessage.RoomOf(CardMessage.ReadText(ReadMessageBlocks())) is not null)
                throw new DispenserReadException(DispenserCodes.BadParameter, "A leitura ainda contém a chave");
        }
        catch (DispenserReadException)
        {
            // A chave não pôde ser apagada: o cartão vai para a lixeira.
            return DescartarComDefeito(uid, previous, room);
        }

        // An eject failure after a good erase returns Ok = false; Code names the move error and
        // Error says the key was erased.
        var eject = _transport.Move(CardMoves.ToMagazine);
        var status = ReadSnapshot();
        if (eject != 0)
            return new OperationResult
            {
                Operation = "capture", Code = DispenserCodes.Name(eject),
                Error = "A chave foi apagada, mas o cartão não entrou no magazine",
                Room = room, Uid = uid, Written = previous, Status = status
            };

        return new OperationResult
        {
            Ok = true, Operation = "capture", Uid = uid, Room = room, Written = previous, Status = status
        };
    }

    /// <summary>
    /// Sends the card to the bin and reports Defective, or NeedsAttendant when that move fails. An
    /// empty uid becomes null.
    /// </summary>
    private OperationResult DescartarComDefeito(string? uid, string? previous, string? room)
    {
        var reject = _transport.Move(CardMoves.ToReject);
        var status = ReadSnapshot();
        var ok = reject == 0;
        return new OperationResult
        {
            Operation = "capture",
            Code = ok ? "Defective" : "NeedsAttendant",
            Error = ok
                ? "Este cartão está com defeito e foi para a lixeira."
                : "O cartão está com defeito e não foi para a lixeira. Chame o atendimento presencial.",
            Uid = string.IsNullOrEmpty(uid) ? null : uid, Room = room, Written = previous, Status = status
        };
    }

    /// <summary>
    /// When the card reaches the mouth, the caller's code and `devolvido` text are reported.
    /// Otherwise the move's error name and the `retido` text are used.
    /// </summary>
    private OperationResult DevolverSemApagar(string? uid, string? previous, string? room,
        string code, string devolvido, string retido)
    {
        var move = _transport.Move(CardMoves.ToMouth);
        var status = ReadSnapshot();
        return new OperationResult
        {
            Operation = "capture",
            Code = move == 0 ? code : DispenserCodes.Name(move),
            Error = move == 0 ? devolvido : retido,
            Uid = uid, Room = room, Written = previous, Status = status
        };
    }

    /// <summary>
    /// Reads the UID and the message blocks in up to 8 attempts, retrying only transient codes. If
    /// the UID read succeeds but the blocks fail, `uid` keeps its value and `text` stays empty.
    /// Example: with a 400 ms pause and only transient errors, 7 pauses add 2.8 s.
    /// </summary>
    private bool TryReadIssuedKey(TimeSpan pause, out string uid, out string text, out DispenserReadException? error)
    {
        uid = string.Empty;
        text = string.Empty;
        error = null;
        for (var attempt = 1; attempt <= 8; attempt++)
        {
            try
            {
                uid = _transport.ReadUid();
                text = CardMessage.ReadText(ReadMessageBlocks());
                return true;
            }
            catch (DispenserReadException exception)
            {
                error = exception;
                // A non-transient error stops right away; the eighth failure stops without
                // sleeping.
                if (attempt >= 8 || !IsTransientRead(exception.Code))
                    return false;
                if (pause > TimeSpan.Zero)
                    Thread.Sleep(pause);
            }
        }

        return false;
    }

    /// <summary>
    /// Inclusive range between `PacketTimeout` and `BadCommRead`; `GravarEConferir` also uses it to
    /// decide what to retry.
    /// </summary>
    private static bool IsTransientRead(int code) => code is >= DispenserCodes.PacketTimeout and <= DispenserCodes.BadCommRead;

    /// <summary>
    /// Reads a card that is already at the reader without writing to it; the room is whatever
    /// `RoomOf` finds in the text, possibly null.
    /// </summary>
    private OperationResult Read()
    {
        var ready = RequireChannel("read", q => q.AtReader, "Cartão não está na posição de leitura", "NotAtReader");
        if (ready is not null)
            return ready;

        try
        {
            var uid = _transport.ReadUid();
            var text = CardMessage.ReadText(ReadMessageBlocks());
            return new OperationResult
            {
                Ok = true, Operation = "read", Uid = uid, Written = text,
                Room = CardMessage.RoomOf(text), Status = ReadSnapshot()
            };
        }
        catch (DispenserReadException)
        {
            // An unreadable card is pushed to the mouth; if that move fails, NeedsAttendant is
            // reported.
            var eject = _transport.Move(CardMoves.ToMouth);
            return OperationResult.Fail("read", eject == 0 ? "Unreadable" : "NeedsAttendant",
                eject == 0 ? "Não foi possível ler este cartão. Ele voltou para a saída."
                    : "Não foi possível ler este cartão e ele não voltou para a saída. Chame o atendimento presencial.",
                ReadSnapshot());
        }
    }

    /// <summary>
    /// Moves the card with the given command once `RequireChannel` accepts a card in a channel that
    /// is not jammed. The returned status is queried after the move.
    /// </summary>
    private OperationResult MovePresentCard(string operation, byte command)
    {
        var ready = RequireChannel(operation, q => q.CardInChannel, "Não há cartão no canal", "HaveNoCard");
        if (ready is not null)
            return ready;

        var move = _transport.Move(command);
        var status = ReadSnapshot();
        if (move != 0)
            return OperationResult.Fail(operation, DispenserCodes.Name(move), DispenserCodes.Message(move), status);

        return new OperationResult { Ok = true, Operation = operation, Status = status };
    }

    /// <summary>
    /// Runs the test end to end. It pulls a card, reads its UID and original blocks, and saves a
    /// backup. It then writes the test payload and compares it, writes the original back and stores
    /// the card. Any failure before the write sends the card back to the magazine untouched.
    /// </summary>
    private CardMessageResult WriteAndRestoreOneCard()
    {
        // Requires an empty channel, an idle device and a non-empty magazine before a card is
        // pulled.
        var ready = RequireReady("message", null);
        if (ready is not null)
            return CardMessageResult.Fail(ready.Code ?? "Rejected", ready.Error ?? "Dispensadora indisponível");

        var move = _transport.Move(CardMoves.ToReader);
        var pos = _transport.Query();
        if (move != 0 || !pos.Ok || !pos.AtReader)
        {
            RecoverToMagazineIfCardPresent();
            return CardMessageResult.Fail("NotAtReader", "Cartão não chegou na posição de leitura");
        }

        string uid;
        try
        {
            uid = _transport.ReadUid();
        }
        catch (DispenserReadException exception)
        {
            RecoverToMagazineIfCardPresent();
            return CardMessageResult.Fail(DispenserCodes.Name(exception.Code), "Falha ao ler o UID; nenhum bloco foi gravado");
        }

        byte[][] original;
        try
        {
            original = ReadMessageBlocks();
        }
        catch (DispenserReadException exception)
        {
            RecoverToMagazineIfCardPresent();
            return CardMessageResult.Fail(DispenserCodes.Name(exception.Code),
                exception.Message + ". Nenhum bloco foi gravado.", uid);
        }

        // Computed before the backup, so every later failure can report the original bytes.
        var originalHex = HexOf(original);
        // No block is written unless the backup was saved; with no backup configured this always
        // stops here.
        if (!SaveBackup(uid, original))
        {
            RecoverToMagazineIfCardPresent();
            return CardMessageResult.Fail("BackupFailed",
                "A cópia original não foi salva. Nenhum bloco foi gravado.", uid, originalHex);
        }

        string? readBack = null;
        try
        {
            // The read-back text is kept even when the comparison then fails, so the result can
            // show what the card held.
            WriteMessageBlocks(CardMessage.Payload());
            var after = ReadMessageBlocks();
            readBack = CardMessage.ReadText(after);
            if (!SameBlocks(after, CardMessage.Payload()))
                throw new DispenserReadException(DispenserCodes.BadParameter, "A leitura não confere com a mensagem gravada");
        }
        catch (DispenserReadException exception)
        {
            // A write that throws midway has already overwritten the earlier blocks, so the original
            // is always written back and checked before the card counts as restored.
            var restored = TryRestore(original);
            // When the restore fails, the card stays at the reader and `Restored` reports false.
            ParkOrReturn(restored);
            return CardMessageResult.Fail(DispenserCodes.Name(exception.Code), exception.Message, uid, originalHex) with
            {
                Written = TestMessage, ReadBack = readBack, Restored = restored
            };
        }

        // Success still requires the original to be written back and compared.
        var restoredOriginal = TryRestore(original);
        if (!restoredOriginal)
            return CardMessageResult.Fail("RestoreFailed",
                "A mensagem foi lida, mas o bloco original não voltou. O cartão permanece na leitura.",
                uid, originalHex) with { Written = TestMessage, ReadBack = readBack };

        // The card goes into the magazine only after a verified restore.
        var eject = _transport.Move(CardMoves.ToMagazine);
        if (eject != 0)
            return CardMessageResult.Fail(DispenserCodes.Name(eject),
                "O bloco original voltou, mas o cartão não retornou ao magazine.", uid, originalHex) with
            {
                Written = TestMessage, ReadBack = readBack, Restored = true, RestoredHex = originalHex
            };

        // `Block` reports the first entry of `DataBlocks`, even though every data block was
        // written.
        return new CardMessageResult
        {
            Ok = true, Uid = uid, Sector = CardMessage.Sector, Block = CardMessage.DataBlocks[0], Written = TestMessage,
            ReadBack = readBack, OriginalHex = originalHex, RestoredHex = originalHex, Restored = true
        };
    }

    /// <summary>
    /// Writes the original blocks and compares a fresh read; a read or write exception returns
    /// false instead of throwing.
    /// </summary>
    private bool TryRestore(byte[][] original)
    {
        try
        {
            WriteMessageBlocks(original);
            return SameBlocks(ReadMessageBlocks(), original);
        }
        catch (DispenserReadException)
        {
            return false;
        }
    }

    /// <summary>
    /// One block per `DataBlocks` entry, in order, all from `CardMessage.Sector`; the first
    /// exception propagates and the partial array is dropped.
    /// </summary>
    private byte[][] ReadMessageBlocks()
    {
        var blocks = new byte[CardMessage.DataBlocks.Length][];
        for (var i = 0; i < blocks.Length; i++)
            blocks[i] = _transport.ReadDataBlock(CardMessage.Sector, CardMessage.DataBlocks[i]);

        return blocks;
    }

    /// <summary>
    /// Writes in order, so an exception partway through leaves the earlier blocks already changed.
    /// </summary>
    private void WriteMessageBlocks(byte[][] blocks)
    {
        for (var i = 0; i < blocks.Length; i++)
            _transport.WriteDataBlock(CardMessage.Sector, CardMessage.DataBlocks[i], blocks[i]);
    }

    // Grava e relê em até 4 tentativas, com 200 ms entre elas; só erros de
    // leitura transitórios ou de conferência são repetidos.
    private void GravarEConferir(byte[][] payload, string erro)
    {
        // Example: attempt 1 reads back different bytes, so lastError becomes BadParameter and it
        // sleeps 200 ms. Attempt 2 throws a transient code and sleeps. Attempt 3 matches and
        // returns. If attempt 4 still mismatches, the loop ends and that mismatch is thrown.
        DispenserReadException? lastError = null;
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                WriteMessageBlocks(payload);
                // The UID read between the write and the read-back is inside the try, so a
                // transient error there also triggers a retry.
                _transport.ReadUid();
                if (SameBlocks(ReadMessageBlocks(), payload))
                    return;
                lastError = new DispenserReadException(DispenserCodes.BadParameter, erro);
            }
            catch (DispenserReadException exception)
            {
                lastError = exception;
                // `BadParameter` is retried because it is the code used for mismatch errors.
                if (attempt == 4 || (!IsTransientRead(exception.Code) && exception.Code != DispenserCodes.BadParameter))
                    throw;
            }

            Thread.Sleep(200);
        }

        // Reached after four mismatches in a row; a thrown error on the last attempt is rethrown
        // above instead.
        throw lastError ?? new DispenserReadException(DispenserCodes.BadParameter, erro);
    }

    /// <summary>
    /// Equal only when both arrays have the same count and every block pair has identical bytes and
    /// length.
    /// </summary>
    private static bool SameBlocks(byte[][] left, byte[][] right)
    {
        if (left.Length != right.Length)
            return false;

        for (var i = 0; i < left.Length; i++)
            if (!left[i].AsSpan().SequenceEqual(right[i]))
                return false;

        return true;
    }

    /// <summary>
    /// Uppercase hex with no separators. Example: blocks {0x0A, 0xFF} and {0x01} give "0AFF01".
    /// </summary>
    private static string HexOf(byte[][] blocks) => string.Concat(blocks.Select(Convert.ToHexString));

    /// <summary>
    /// Pairs each original block with its `DataBlocks` number. Any exception from the backup store
    /// is turned into false, so no write follows.
    /// </summary>
    private bool SaveBackup(string uid, byte[][] original)
    {
        if (_backup is null)
            return false;

        try
        {
            var saved = new SavedBlock[original.Length];
            for (var i = 0; i < original.Length; i++)
                saved[i] = new SavedBlock(CardMessage.DataBlocks[i], original[i]);
            _backup.SaveOriginal(uid, CardMessage.Sector, saved);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A card whose restore failed is left where it is.
    /// </summary>
    private void ParkOrReturn(bool restored)
    {
        if (restored)
            RecoverToMagazineIfCardPresent();
    }

    /// <summary>
    /// Reports the reset's own code, with a status queried after the reset.
    /// </summary>
    private OperationResult Reset()
    {
        if (!_transport.IsOpen)
            return Offline("reset");

        var reset = _transport.Reset();
        var status = ReadSnapshot();
        if (reset != 0)
            return OperationResult.Fail("reset", DispenserCodes.Name(reset), DispenserCodes.Message(reset), status, null);

        return new OperationResult { Ok = true, Operation = "reset", Status = status };
    }

    /// <summary>
    /// Returns null when the machine can take a new card. The first failing check decides the
    /// result. Example: a jam with Channel 0x30 gives Overlap even if the magazine is also empty.
    /// </summary>
    private OperationResult? RequireReady(string operation, string? room)
    {
        if (!_transport.IsOpen)
            return Offline(operation, room);

        var query = _transport.Query();
        if (!query.Ok)
            return OperationResult.Fail(operation, DispenserCodes.Name(query.Code), DispenserCodes.Message(query.Code),
                ReadSnapshot(), room);

        if (query.Jammed)
        {
            var code = query.Channel == 0x30 ? "Overlap" : "Jam";
            var message = query.Channel == 0x30 ? "Cartões sobrepostos no canal" : "Canal atolado";
            return OperationResult.Fail(operation, code, message, Decode(query), room);
        }

        if (!query.ChannelEmpty)
            return OperationResult.Fail(operation, "HaveCard", "Já existe cartão no canal", Decode(query), room);
        if (query.Device != 0x30)
            return OperationResult.Fail(operation, "NotIdle", "Dispensadora não está ociosa", Decode(query), room);
        if (query.Magazine == 0x30)
            return OperationResult.Fail(operation, "CardBoxEmpty", "Magazine vazio", Decode(query), room);

        return null;
    }

    /// <summary>
    /// Same connection, query and jam checks as `RequireReady`, followed by a caller-supplied test
    /// on the query.
    /// </summary>
    private OperationResult? RequireChannel(string operation, Func<QueryResult, bool> accept, string rejectMessage,
        string rejectCode)
    {
        if (!_transport.IsOpen)
            return Offline(operation);

        var query = _transport.Query();
        if (!query.Ok)
            return OperationResult.Fail(operation, DispenserCodes.Name(query.Code), DispenserCodes.Message(query.Code),
                ReadSnapshot(), null);

        if (query.Jammed)
        {
            var code = query.Channel == 0x30 ? "Overlap" : "Jam";
            var message = query.Channel == 0x30 ? "Cartões sobrepostos no canal" : "Canal atolado";
            return OperationResult.Fail(operation, code, message, Decode(query), null);
        }

        if (!accept(query))
            return OperationResult.Fail(operation, rejectCode, rejectMessage, Decode(query), null);

        return null;
    }

    /// <summary>
    /// True only when a good query showed a card in the channel and the magazine move returned 0.
    /// </summary>
    private bool RecoverToMagazineIfCardPresent()
    {
        var query = _transport.Query();
        if (!query.Ok || !query.CardInChannel)
            return false;

        return _transport.Move(CardMoves.ToMagazine) == 0;
    }

    /// <summary>
    /// Each call runs a new query, so a snapshot taken after a move shows the machine after that
    /// move.
    /// </summary>
    private MachineSnapshot ReadSnapshot()
    {
        if (!_transport.IsOpen)
            return MachineSnapshot.Offline(_transport.Port, _transport.LastConnectError);

        return Decode(_transport.Query());
    }

    /// <summary>
    /// Adds the transport's port, address and version details to the decoded query.
    /// </summary>
    private MachineSnapshot Decode(QueryResult query) =>
        StatusDecoder.Decode(query, _transport.Port, _transport.Address, _transport.DllVersion, _transport.Firmware);

    /// <summary>
    /// Uses the last connect error as the message when there is one.
    /// </summary>
    private OperationResult Offline(string operation, string? room = null) =>
        OperationResult.Fail(operation, "NotConnected", _transport.LastConnectError ?? "Dispensadora indisponível",
            MachineSnapshot.Offline(_transport.Port, _transport.LastConnectError), room);

    /// <summary>
    /// Runs on a background thread with a blocking 5 s wait for the gate. Any exception from the
    /// film steps is recorded as a generic failure. The `finally` sends BG only if FC8 was sent,
    /// then releases the gate.
    /// </summary>
    private void RunFilm(TimeSpan removeWait, TimeSpan returnWait)
    {
        if (!_gate.Wait(TimeSpan.FromSeconds(5)))
        {
            _film.Fail("Dispensadora ocupada", "Já existe outra operação em andamento.", false);
            return;
        }

        var frontOpen = false;
        try
        {
            if (!_transport.IsOpen)
                _transport.Connect();

            // `frontOpen` is passed by reference, so the `finally` sees it even when an exception
            // interrupts the film.
            ExecuteFilm(removeWait, returnWait, ref frontOpen);
        }
        catch (Exception)
        {
            _film.Fail("Falha no processo", "A filmagem parou antes de terminar. Nenhum outro cartão foi puxado.", false);
        }
        finally
        {
            if (frontOpen)
                _transport.SendCommand("BG");
            _gate.Release();
        }
    }

    // Filmagem: grava a mensagem de teste, entrega o cartão para o leitor
    // externo, espera ele voltar, apaga a mensagem e guarda o cartão.
    private void ExecuteFilm(TimeSpan removeWait, TimeSpan returnWait, ref bool frontOpen)
    {
        // Pulls a card, backs up its blocks and writes the test payload, leaving it at the reader.
        // Then it expels the card, waits for it to be taken and brought back, reads it, restores
        // the original and stores it. Each timeout or move failure ends the film with its own
        // message.
        var prepared = PrepareWrittenCard();
        if (prepared.Error is not null)
        {
            _film.Fail("Não foi possível gravar", prepared.Error, prepared.Restored);
            return;
        }

        var uid = prepared.Uid;
        var original = prepared.Original!;
        _film.Set("eject", "Expelindo o cartão", "Mensagem gravada: " + TestMessage, uid, TestMessage);
        // If the card does not leave, the original is written back before the failure is reported.
        if (_transport.Move(CardMoves.ToMouth) != 0)
        {
            var restored = TryRestore(original);
            ParkOrReturn(restored);
            _film.Fail("O cartão não saiu", "A mensagem foi apagada e o cartão voltou ao magazine.", restored);
            return;
        }

        _film.Set("remove", "Retire o cartão da boca", "Leve-o ao leitor externo.", null, null);
        // The channel becoming empty means the card was taken from the mouth.
        if (!WaitFor(removeWait, q => q.ChannelEmpty))
        {
            var restored = TryRestore(original);
            ParkOrReturn(restored);
            _film.Fail("Cartão não retirado",
                "O tempo esgotou. A mensagem foi apagada e o cartão voltou ao magazine.", restored);
            return;
        }

        _film.Set("external", "Leia no leitor externo e devolva o cartão", "Mensagem no cartão: " + TestMessage,
            uid, TestMessage);
        // Opens the mouth for the card to come back; it is re-sent every 4 s during the wait.
        _transport.SendCommand("FC8");
        frontOpen = true;
        var armed = DateTime.UtcNow;
        if (!WaitFor(returnWait, q => q.AtReader, whileWaiting: () =>
        {
            if (DateTime.UtcNow - armed < TimeSpan.FromSeconds(4))
                return;
            _transport.SendCommand("FC8");
            armed = DateTime.UtcNow;
        }))
        {
            // On timeout nothing is restored, because the card is no longer in the machine.
            _film.Fail("Cartão não devolvido",
                "A mensagem " + TestMessage + " continua no cartão " + uid + ". Devolva-o para apagar.", false);
            return;
        }

        _film.Set("restore", "Cartão devolvido. Apagando a mensagem", null, uid, null);
        string? text;
        try
        {
            // A failed read leaves `text` null but does not stop the restore.
            text = CardMessage.ReadText(ReadMessageBlocks());
            // The read text is saved against the card's UID before any restore is attempted.
            _lastRead?.Save(uid, text);
            _film.Set("restore", "Apagando e restaurando o cartão", "Leitura na máquina: " + text, uid, text);
        }
        catch (DispenserReadException)
        {
            text = null;
        }

        // On a failed restore, the card stays at the reader with the test message still on it.
        if (!TryRestore(original))
        {
            _film.Fail("Não foi possível apagar",
                "O cartão " + uid + " permanece na leitura com a mensagem. Não foi para o magazine.", false);
            return;
        }

        _film.Set("store", "Guardando o cartão no magazine", null, uid, text);
        // The original blocks are already back on the card, so a failed store is reported with
        // `Restored` true.
        if (_transport.Move(CardMoves.ToMagazine) != 0)
        {
            _film.Fail("Cartão restaurado, mas não entrou no magazine",
                "O bloco original voltou. O cartão ainda está no canal.", true);
            return;
        }

        _film.Complete("Processo concluído", uid, text);
    }

    /// <summary>
    /// Follows the same steps as `WriteAndRestoreOneCard` up to the verified write, but leaves the
    /// card at the reader. It returns the original blocks so the film can restore them later.
    /// </summary>
    private PreparedCard PrepareWrittenCard()
    {
        var ready = RequireReady("film", null);
        if (ready is not null)
            return PreparedCard.Fail(ready.Error ?? "Dispensadora indisponível");

        var move = _transport.Move(CardMoves.ToReader);
        var pos = _transport.Query();
        if (move != 0 || !pos.Ok || !pos.AtReader)
        {
            RecoverToMagazineIfCardPresent();
            return PreparedCard.Fail("Cartão não chegou na posição de leitura");
        }

        string uid;
        try
        {
            uid = _transport.ReadUid();
        }
        catch (DispenserReadException)
        {
            RecoverToMagazineIfCardPresent();
            return PreparedCard.Fail("Falha ao ler o UID. Nenhum bloco foi gravado.");
        }

        byte[][] original;
        try
        {
            original = ReadMessageBlocks();
        }
        catch (DispenserReadException exception)
        {
            RecoverToMagazineIfCardPresent();
            return PreparedCard.Fail(exception.Message + ". Nenhum bloco foi gravado.");
        }

        if (!SaveBackup(uid, original))
        {
            RecoverToMagazineIfCardPresent();
            return PreparedCard.Fail("A cópia original não foi salva. Nenhum bloco foi gravado.");
        }

        try
        {
            var payload = CardMessage.Payload();
            WriteMessageBlocks(payload);
            if (!SameBlocks(ReadMessageBlocks(), payload))
                throw new DispenserReadException(DispenserCodes.BadParameter, "A leitura não confere com a mensagem gravada");
        }
        catch (DispenserReadException exception)
        {
            var restored = TryRestore(original);
            ParkOrReturn(restored);
            return PreparedCard.Fail(exception.Message) with { Restored = restored };
        }

        // A null `Error` marks success; `Restored` is false because the card still holds the test
        // payload.
        return new PreparedCard(uid, original, null, false);
    }

    /// <summary>
    /// Polls every 200 ms until `done` accepts a good query, the deadline passes or the token is
    /// cancelled. The query runs before the deadline check, so a zero timeout still polls once.
    /// Example: 90 s gives about 450 polls.
    /// </summary>
    private bool WaitFor(TimeSpan timeout, Func<QueryResult, bool> done, Action? whileWaiting = null,
        CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
                return false;

            var query = _transport.Query();
            if (query.Ok && done(query))
                return true;
            if (DateTime.UtcNow >= deadline)
                return false;

            // Runs only between polls, never after a poll that ended the wait.
            whileWaiting?.Invoke();
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Shared wrapper for the gated operations: film check, gate, connect, body, release.
    /// </summary>
    private async Task<OperationResult> RunAsync(string operation, string? room, CancellationToken cancellationToken,
        Func<OperationResult> action)
    {
        if (_film.IsRunning)
            return OperationResult.Fail(operation, "Busy", "Dispensadora ocupada", null, room);

        // Cancellation while waiting throws `OperationCanceledException` instead of returning
        // Busy.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
            return OperationResult.Fail(operation, "Busy", "Dispensadora ocupada", null, room);

        try
        {
            if (!_transport.IsOpen)
                _transport.Connect();

            // The body runs synchronously and may block in its own waits while it holds the gate.
            return action();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// `Error` being null means the card is written and still at the reader; `Original` is set only
    /// in that case.
    /// </summary>
    private readonly record struct PreparedCard(string? Uid, byte[][]? Original, string? Error, bool Restored)
    {
        public static PreparedCard Fail(string error) => new(null, null, error, false);
    }
}

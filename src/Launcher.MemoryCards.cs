/*
 * Manages PS1 memory card images kept in the launcher's data folder. It checks images from several
 * file layouts, turns them into a raw 128 KB card, reads their directory frames into save lists
 * for display, and imports, exports or formats cards with timestamped backups and temp-file
 * writes. SyncMemoryCards mirrors the cards to an optional user folder and uses the last synced
 * SHA-1 fingerprint in memcardSynced to pick a direction. ShareSessionCards hands the cards to a
 * game session folder and takes them back, with a marker file that holds the fingerprint handed
 * off. It also gathers the games' log files into one report and works out TV-screen player labels
 * and bezel choices.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

sealed partial class Launcher : Form {
    /// <summary>
    /// Builds one report with six sections, one for each game mode and region (three names ×
    /// USA/PAL), saves it as UTF-8 in the launcher data folder and opens it. A failure to read one
    /// log only changes that section's text, while a failure to write the report goes to the status
    /// bar.
    /// </summary>
    private void OpenGlobalGameLog() {
        string[] names = { "Gran Turismo 1", "Gran Turismo 2 — Arcade", "Gran Turismo 2 — Simulação" };
        string[] folders = { Gt1DataFolder, Path.Combine(DataFolder, "gt2", "arcade"), Path.Combine(DataFolder, "gt2", "simulation") };
        var text = new StringBuilder();
        for (int i = 0; i < names.Length; i++) {
            foreach (string region in new[] { "USA", "PAL" }) {
                text.AppendLine("=== " + names[i] + " / " + region + " ===");
                // PAL logs live in a pal subfolder of the same mode's folder, so for GT2 Arcade
                // PAL the path is DataFolder/gt2/arcade/pal/gt.log.
                string folder = region == "PAL" ? Path.Combine(folders[i], "pal") : folders[i];
                string path = Path.Combine(folder, "gt.log");
                try {
                    // FileShare.ReadWrite lets the open succeed while another process still has
                    // the log open for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream))
                        text.AppendLine(reader.ReadToEnd());
                } catch (FileNotFoundException) {
                    // A missing file or folder is reported as no recorded session rather than as
                    // an error.
                    text.AppendLine("Nenhuma sessão registrada.");
                } catch (DirectoryNotFoundException) {
                    text.AppendLine("Nenhuma sessão registrada.");
                } catch (IOException error) {
                    text.AppendLine(error.Message);
                } catch (UnauthorizedAccessException error) {
                    text.AppendLine(error.Message);
                }
                text.AppendLine();
            }
        }
        try {
            Directory.CreateDirectory(LauncherDataFolder);
            string report = Path.Combine(LauncherDataFolder, "game-log.txt");
            File.WriteAllText(report, text.ToString(), Encoding.UTF8);
            OpenLocalItem(report);
        } catch (IOException error) {
            status.Text = error.Message;
        } catch (UnauthorizedAccessException error) {
            status.Text = error.Message;
        }
    }
    /// <summary>
    /// When the devices label has at least two lines and the first starts with the translated
    /// Player 1 prefix, returns the text after the first "· " on line index, trimmed, which also
    /// drops a trailing '\r' left by splitting on '\n'. Otherwise it returns a fixed placeholder,
    /// chosen by whether the label is still searching.
    /// </summary>
    private string TvPlayer(int index) {
        string[] lines = devices.Text.Split('\n');
        if (lines.Length >= 2 && lines[0].StartsWith(Translate("Jogador 1") + " · "))
            return lines[index].Substring(lines[index].IndexOf("· ", StringComparison.Ordinal) + 2).Trim();
        return devices.Text.StartsWith("Procurando") ? "Procurando…" : "Não informado";
    }
    /// <summary>
    /// Cards are numbered from 1, so card 2 maps to memcard2.mcd in MemoryCardFolder.
    /// </summary>
    private static string MemoryCardPath(int card) { return Path.Combine(MemoryCardFolder, "memcard" + card + ".mcd"); }
    /// <summary>
    /// Returns the parsed saves for an image file, or null when the file is missing, unreadable or
    /// not a valid card. Results are cached by path together with the file's UTC write time, so a
    /// card is parsed again only after it changes; a null parse result is cached too, while a
    /// missing file or an I/O error is not.
    /// </summary>
    private System.Collections.Generic.List<CardSave> ReadCardSaves(string path) {
        try {
            if (!File.Exists(path)) return null;
            DateTime modified = File.GetLastWriteTimeUtc(path);
            System.Collections.Generic.KeyValuePair<DateTime, System.Collections.Generic.List<CardSave>> cached;
            if (cardCache.TryGetValue(path, out cached) && cached.Key == modified) return cached.Value;
            var data = ReadCardImage(path);
            var saves = data == null ? null : ParseCard(data);
            cardCache[path] = new System.Collections.Generic.KeyValuePair<DateTime, System.Collections.Generic.List<CardSave>>(modified, saves);
            return saves;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }
    /// <summary>
    /// Walks directory frames 1 to 15 (0x80 bytes each, frame 0 being the header) and creates one
    /// save for each frame whose state byte is 0x51. It reads the save's code from that frame, its
    /// title from the block's data area and its chain of blocks from the links. The input must be
    /// the full 0x20000-byte image that ReadCardImage returns.
    /// </summary>
    private static System.Collections.Generic.List<CardSave> ParseCard(byte[] data) {
        var saves = new System.Collections.Generic.List<CardSave>();
        System.Text.Encoding shiftJis = null;
        // Code page 932 is not available on every runtime; when GetEncoding throws, titles fall
        // back to printable ASCII.
        try { shiftJis = System.Text.Encoding.GetEncoding(932); }
        catch (ArgumentException) { }
        catch (NotSupportedException) { }
        for (int block = 1; block < 16; block++) {
            int offset = block * 0x80;
            if (data[offset] != 0x51) continue;
            var save = new CardSave();
            // The code string starts at byte 0x0a of the frame and is read up to a NUL or at most
            // 0x14 bytes. When it has 12 or more characters, the first two are dropped and the
            // next ten kept, so a 20-character string yields characters 2 to 11.
            int end = offset + 0x0a;
            while (end < offset + 0x1e && data[end] != 0) end++;
            string raw = System.Text.Encoding.ASCII.GetString(data, offset + 0x0a, end - offset - 0x0a);
            save.Code = raw.Length >= 12 ? raw.Substring(2, 10) : raw;
            // The save's data block starts at block * 0x2000, for example block 3 at 0x6000. The "SC"
            // magic marks its title frame, and the title runs from byte 4 up to 0x40 bytes until a
            // NUL.
            int frame = block * 0x2000;
            if (data[frame] == 'S' && data[frame + 1] == 'C') {
                int titleLength = 0;
                while (titleLength < 0x40 && data[frame + 4 + titleLength] != 0) titleLength++;
                string title = shiftJis != null
                    ? shiftJis.GetString(data, frame + 4, titleLength)
                    : new string(System.Text.Encoding.ASCII.GetString(data, frame + 4, titleLength).Where(c => c >= ' ' && c < 127).ToArray());
                // FormKC turns compatibility forms such as full-width letters into their ordinary
                // forms; control characters are removed afterwards and the result is trimmed.
                title = title.Normalize(NormalizationForm.FormKC);
                save.Title = new string(title.Where(c => !char.IsControl(c)).ToArray()).Trim();
            }
            // The link in bytes 8-9 is little-endian and counts from block 1, hence cursor = next
            // + 1: a link of 2 continues at block 3. The guard caps the walk at 15 steps, so a
            // chain that loops back on itself still ends.
            for (int cursor = block, guard = 0; cursor >= 1 && cursor < 16 && guard < 0x0f; guard++) {
                // The walk stops when a frame's state byte is outside the 0x5x in-use range, so a
                // chain running into a free or damaged frame ends at the last block already
                // recorded, and on the end marker 0xffff.
                if ((data[cursor * 0x80] & 0xf0) != 0x50) break;
                save.Blocks.Add(cursor);
                int next = data[cursor * 0x80 + 8] | (data[cursor * 0x80 + 9] << 8);
                if (next == 0xffff) break;
                cursor = next + 1;
            }
            saves.Add(save);
        }
        return saves;
    }
    /// <summary>
    /// Uses a fixed game name when Game is 1 or 2, then the decoded title, and falls back to the
    /// product code when the title is empty.
    /// </summary>
    private static string SaveName(CardSave save) {
        return save.Game == 1 ? "Gran Turismo" : save.Game == 2 ? "Gran Turismo 2" : save.Title != "" ? save.Title : save.Code;
    }
    /// <summary>
    /// Accepts three file sizes: a raw 0x20000-byte image, one with a 0xf40-byte header starting
    /// "123-456-STD", or one with a 0x40-byte header starting "VgsM". In every layout the card must
    /// start with "MC", and each of frames 1 to 15 must have a state byte in 0x51-0x53 or
    /// 0xa0-0xa3; any other size, header or state yields null. A returned array is a new raw
    /// 0x20000-byte copy, so callers deal with only one layout.
    /// </summary>
    private static byte[] ReadCardImage(string path) {
        byte[] data = File.ReadAllBytes(path);
        int offset = -1;
        if (data.Length == 0x20000) offset = 0;
        else if (data.Length == 0x20f40 && Encoding.ASCII.GetString(data, 0, 11) == "123-456-STD") offset = 0xf40;
        else if (data.Length == 0x20040 && Encoding.ASCII.GetString(data, 0, 4) == "VgsM") offset = 0x40;
        if (offset < 0 || data[offset] != 'M' || data[offset + 1] != 'C') return null;
        for (int block = 1; block <= 15; block++) {
            int state = data[offset + block * 0x80];
            if (state < 0x51 || state > 0x53) {
                if (state < 0xa0 || state > 0xa3) return null;
            }
        }
        var card = new byte[0x20000];
        Buffer.BlockCopy(data, offset, card, 0, card.Length);
        return card;
    }
    /// <summary>
    /// Writes data to a uniquely named temp file beside the target, flushes it to disk, then swaps
    /// it in. It uses File.Replace, keeping the old file as .antes-substituir.bak when keepBackup
    /// is set, or moves the temp file when the target is new. If a failure happens before the swap,
    /// the old file stays as it was. The temp file is already gone after a successful swap, so the
    /// finally block only removes it after a failure, and cleanup errors are swallowed so the
    /// original exception propagates.
    /// </summary>
    private static void WriteAtomic(string path, byte[] data, bool keepBackup = true) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, keepBackup ? path + ".antes-substituir.bak" : null);
            else File.Move(temp, path);
        } finally {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Returns the SHA-1 of an image as 40 upper-case hex digits, or an empty string for null. Two
    /// missing images therefore compare equal, and a missing image never equals an existing one;
    /// the sync code stores and compares these strings instead of whole images.
    /// </summary>
    private static string Fingerprint(byte[] data) {
        if (data == null) return "";
        using (var sha1 = System.Security.Cryptography.SHA1.Create())
            return BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "");
    }
    /// <summary>
    /// Exports the card as a raw 128 KB image whatever extension is picked, since ReadCardImage
    /// strips any header. A damaged card is turned into an IOException so it reaches the status bar
    /// like other file errors.
    /// </summary>
    private void ExportMemoryCard(int card) {
        string path = MemoryCardPath(card);
        if (!File.Exists(path)) return;
        using (var dialog = new SaveFileDialog {
            Filter = "DuckStation e MemCard PRO (*.mcd)|*.mcd|ePSXe e PCSX (*.mcr)|*.mcr|RetroArch (*.srm)|*.srm",
            FileName = "Gran Turismo - cartao " + card
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                var image = ReadCardImage(path);
                if (image == null) throw new IOException(string.Format(Translate("O cartão {0} está danificado."), card));
                File.WriteAllBytes(dialog.FileName, image);
                status.Text = string.Format(Translate("Cartão {0} exportado: {1}."), card, Path.GetFileName(dialog.FileName));
            } catch (IOException error) {
                status.Text = error.Message;
            } catch (UnauthorizedAccessException error) {
                status.Text = error.Message;
            }
        }
    }
    /// <summary>
    /// Refuses while busy, while an external card folder is in use, or while a copy of this card
    /// file is present in any of the six game session folders, as the prompt asks for that session
    /// copy to be recovered first. After confirmation, with No as the default button, it backs up
    /// the card and writes a blank one in its place.
    /// </summary>
    private void FormatMemoryCard(int card) {
        if (busy) return;
        if (memcardFolder != "") {
            MessageBox.Show(this, Translate("Em Pasta dos cartões, volte para a pasta padrão antes de formatar. A cópia externa será preservada."), Translate("Memory Card"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string path = MemoryCardPath(card);
        if (!File.Exists(path)) return;
        string fileName = Path.GetFileName(path);
        bool sessionRunning = File.Exists(Path.Combine(Gt1DataFolder, fileName))
            || File.Exists(Path.Combine(Gt1DataFolder, "pal", fileName))
            || File.Exists(Path.Combine(DataFolder, "gt2", "arcade", fileName))
            || File.Exists(Path.Combine(DataFolder, "gt2", "arcade", "pal", fileName))
            || File.Exists(Path.Combine(DataFolder, "gt2", "simulation", fileName))
            || File.Exists(Path.Combine(DataFolder, "gt2", "simulation", "pal", fileName));
        if (sessionRunning) {
            MessageBox.Show(this, Translate("Abra e feche o jogo da sessão anterior para recuperar a cópia temporária antes de formatar."), Translate("Memory Card"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, string.Format(Translate("Formatar o cartão {0}? Todos os saves do GT1 e do GT2 neste cartão serão removidos. Uma cópia do cartão anterior ficará na pasta dos cartões."), card), Translate("Formatar Memory Card"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try {
            // The backup name carries a UTC timestamp down to 100-ns ticks. File.Copy does not
            // overwrite, so if the backup cannot be made the exception stops the call and the card
            // is left unformatted.
            File.Copy(path, path + ".antes-formatar-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak");
            WriteAtomic(path, CreateBlankMemoryCard());
            status.Text = string.Format(Translate("Cartão {0} formatado."), card);
        } catch (IOException error) {
            MessageBox.Show(this, error.Message, "Memory Card");
        } catch (UnauthorizedAccessException error) {
            MessageBox.Show(this, error.Message, "Memory Card");
        }
    }
    /// <summary>
    /// Builds a formatted card. Frame 0 holds "MC" with its XOR checksum in byte 127 (0x4d ^ 0x43 =
    /// 0x0e). Frames 1-15 get state 0xa0 and link 0xffff, which passes ReadCardImage's state check,
    /// and frames 16-35 get 0xff in bytes 0-3 and 8-9. Each frame's byte 127 is the XOR of its
    /// bytes 0-126, e.g. 0xa0 ^ 0xff ^ 0xff = 0xa0 for frame 1, while six 0xff bytes give 0x00 for
    /// frame 16. Frame 0 is then copied to offset 8064, which is frame 63 (63 × 0x80).
    /// </summary>
    private static byte[] CreateBlankMemoryCard() {
        var card = new byte[0x20000];
        card[0] = (byte)'M'; card[1] = (byte)'C'; card[127] = (byte)(card[0] ^ card[1]);
        for (int block = 1; block < 36; block++) {
            int o = block * 0x80;
            card[o] = block < 16 ? (byte)0xa0 : (byte)0xff;
            if (block >= 16) card[o + 1] = card[o + 2] = card[o + 3] = 0xff;
            card[o + 8] = card[o + 9] = 0xff;
            byte checksum = 0;
            for (int i = 0; i < 127; i++) checksum ^= card[o + i];
            card[o + 127] = checksum;
        }
        Buffer.BlockCopy(card, 0, card, 8064, 0x80);
        return card;
    }
    /// <summary>
    /// Validates the chosen file with ReadCardImage and lists the distinct save names it holds in
    /// the confirmation. It then backs up the current card under a name with a local timestamp to
    /// the second, writes the imported raw image and pushes it to the external folder, if one is
    /// set, through SyncMemoryCards(false).
    /// </summary>
    private void ImportMemoryCard(int card) {
        if (busy) return;
        using (var dialog = new OpenFileDialog {
            Filter = "Memory Card de PlayStation|*.mcd;*.mcr;*.srm;*.mc;*.mem;*.vgs;*.gme;*.bin|Todos os arquivos|*.*"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                var imported = ReadCardImage(dialog.FileName);
                if (imported == null) { MessageBox.Show(this, Translate("Este arquivo não é um Memory Card de PS1 (128 KB)."), Translate("Memory Card"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                var importedSaves = ParseCard(imported);
                string contents = importedSaves.Count == 0 ? Translate("cartão vazio")
                    : string.Join(", ", importedSaves.Select(SaveName).Distinct().ToArray());
                string path = MemoryCardPath(card);
                string backupPath = Path.Combine(MemoryCardFolder, "memcard" + card + ".antes-importar-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".mcd");
                if (MessageBox.Show(this, string.Format(Translate("Substituir o cartão {0} pelo arquivo escolhido ({1})?"), card, contents) + "\n\n"
                        + (File.Exists(path) ? string.Format(Translate("O cartão atual fica guardado em data como {0}."), Path.GetFileName(backupPath)) : ""),
                        Translate("Memory Card"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The copy does not overwrite, so a second import within the same second throws
                // IOException before the card is replaced, and the message goes to the status bar.
                if (File.Exists(path)) File.Copy(path, backupPath, false);
                WriteAtomic(path, imported);
                // A failed sync has already set the status text and shown a message, so the
                // success text is skipped; the local card is already replaced at that point.
                if (!SyncMemoryCards(false)) return;
                status.Text = string.Format(Translate("Cartão {0} importado."), card);
            } catch (IOException error) {
                status.Text = error.Message;
            } catch (UnauthorizedAccessException error) {
                status.Text = error.Message;
            }
        }
    }
    /// <summary>
    /// Picking the default card folder itself switches back to local-only mode by clearing
    /// memcardFolder; the paths are compared in full, case-insensitively and without trailing
    /// separators. Any choice clears memcardSynced, so the next sync has no last known state and
    /// asks the user whenever both sides exist and differ. That sync runs with beforeGame true,
    /// which offers Cancel.
    /// </summary>
    private void ChooseMemoryCardFolder() {
        using (var dialog = new FolderBrowserDialog {
            Description = "Pasta onde os Memory Cards ficam sincronizados (por exemplo, OneDrive ou a pasta de cartões de um emulador)"
        }) {
            if (memcardFolder != "" && Directory.Exists(memcardFolder)) dialog.SelectedPath = memcardFolder;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string path = dialog.SelectedPath;
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (string.Equals(full, Path.GetFullPath(MemoryCardFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                memcardFolder = "";
            else
                memcardFolder = path;
            for (int i = 0; i < memcardSynced.Length; i++) memcardSynced[i] = "";
            SaveTvPreferences();
            if (SyncMemoryCards(true))
                status.Text = memcardFolder == "" ? "Os cartões ficam só em data/memory_card."
                    : "Cartões sincronizados com " + memcardFolder + ".";
        }
    }
    /// <summary>
    /// Moves cards 1 and 2 between the global card files and a game session folder. Before a game,
    /// it first settles any leftover session copy with the global card, then copies global into the
    /// session and writes the fingerprint handed off to a .entregue marker. After the game, it
    /// copies a changed session card back and deletes the session copy and marker. Returns false on
    /// cancel, on an invalid card or I/O error (after showing it), or when a card is left as a
    /// pending conflict.
    /// </summary>
    private bool ShareSessionCards(string folder, bool beforeGame, out bool pendingConflict) {
        pendingConflict = false;
        try {
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            for (int card = 1; card <= 2; card++) {
                string global = MemoryCardPath(card);
                string session = Path.Combine(folder, "memcard" + card + ".mcd");
                string markerPath = session + ".entregue";
                bool hadHandoff = File.Exists(markerPath);
                string handoff = hadHandoff ? File.ReadAllText(markerPath).Trim() : "";
                var globalImage = File.Exists(global) ? ReadCardImage(global) : null;
                var sessionImage = File.Exists(session) ? ReadCardImage(session) : null;
                // A file that exists but fails validation aborts the call before anything is
                // written for that card, and the exception ends in CardShareFailed.
                if ((File.Exists(global) && globalImage == null) || (File.Exists(session) && sessionImage == null))
                    throw new IOException("Cartão " + card + " inválido. Os arquivos foram preservados.");
                string sessionState = Fingerprint(sessionImage);
                string globalState = Fingerprint(globalImage);
                if (beforeGame) {
                    // A session copy that differs from global is left over from an earlier run.
                    // With marker H, a session S and global still H means only the session
                    // changed, so S goes into global after global is backed up; if both differ
                    // from H, the user chooses. A missing global also takes S. Without a marker,
                    // or when only global changed, the session copy is backed up once and then
                    // replaced by global below.
                    if (sessionImage != null && sessionState != globalState) {
                        bool sessionChanged = hadHandoff && sessionState != handoff;
                        bool globalChanged = hadHandoff && globalState != handoff;
                        if (globalImage == null || (sessionChanged && !globalChanged)) {
                            if (globalImage != null) File.Copy(global, global + ".antes-gt2-" + stamp + ".bak", true);
                            WriteAtomic(global, sessionImage);
                            globalImage = sessionImage; globalState = sessionState;
                        } else if (sessionChanged && globalChanged) {
                            var answer = MessageBox.Show(this, "O cartão " + card + " foi alterado na sessão (" + folder
                                + ") e também no cartão global.\n\nSim: usar o da sessão (alterado em "
                                + File.GetLastWriteTime(session).ToString("dd/MM HH:mm") + ")\nNão: usar o global (alterado em "
                                + File.GetLastWriteTime(global).ToString("dd/MM HH:mm") + ")\n\nO que não for escolhido fica guardado como backup.",
                                "Memory Card", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                            if (answer == DialogResult.Cancel) return false;
                            // Yes keeps the session's card as global; No backs up the session
                            // copy, which the write below then replaces with global.
                            if (answer == DialogResult.Yes) { File.Copy(global, global + ".antes-gt2-" + stamp + ".bak", true); WriteAtomic(global, sessionImage); globalImage = sessionImage; globalState = sessionState; }
                            else File.Copy(session, session + ".antes-compartilhar-" + stamp + ".bak", true);
                        } else if (!File.Exists(session + ".antes-compartilhar.bak")) File.Copy(session, session + ".antes-compartilhar.bak");
                    }
                    // This also runs when there was no leftover session card. When no global card
                    // exists either, nothing is copied and the marker records an empty
                    // fingerprint.
                    if (globalImage != null && sessionState != globalState) WriteAtomic(session, globalImage);
                    File.WriteAllText(markerPath, globalState);
                } else if (sessionImage != null) {
                    // Global still equal to the fingerprint handed off means it was untouched
                    // during the game, so the session's card replaces it. Otherwise the session
                    // copy and marker stay and the card counts as a pending conflict. An empty
                    // marker is created when none existed, so the next before-game pass sees both
                    // sides as changed (S ≠ "" and G ≠ "") and asks the user.
                    if (sessionState != globalState) {
                        if (globalImage == null || (hadHandoff && globalState == handoff)) WriteAtomic(global, sessionImage);
                        else {
                            if (!hadHandoff) File.WriteAllText(markerPath, "");
                            pendingConflict = true; continue;
                        }
                    }
                    // Reached once global holds the session's card; removing the copy and marker
                    // ends the handoff for this card.
                    File.Delete(session); File.Delete(markerPath);
                }
            }
            return !pendingConflict;
        } catch (IOException error) {
            return CardShareFailed(error.Message);
        } catch (UnauthorizedAccessException error) {
            return CardShareFailed(error.Message);
        }
    }
    /// <summary>
    /// Puts the reason in the status bar, repeats it in a message box and returns false so callers
    /// can return its result directly.
    /// </summary>
    private bool CardShareFailed(string reason) {
        status.Text = "Não foi possível compartilhar os Memory Cards com a sessão do jogo: " + reason;
        MessageBox.Show(this, status.Text, "Memory Card");
        return false;
    }
    /// <summary>
    /// Mirrors cards 1 and 2 between the launcher's card folder and memcardFolder. It returns true
    /// at once when no folder is set, and false, after a message, when the folder is gone or any
    /// copy fails. For each card, memcardSynced holds the fingerprint both sides had after the last
    /// sync, which decides the direction without asking; the updated fingerprints are saved with
    /// the TV preferences.
    /// </summary>
    private bool SyncMemoryCards(bool beforeGame) {
        if (memcardFolder == "") return true;
        if (!Directory.Exists(memcardFolder)) {
            status.Text = "A pasta dos cartões não foi encontrada: " + memcardFolder + ". Escolha uma pasta disponível ou use a pasta padrão.";
            MessageBox.Show(this, status.Text, "Memory Card"); return false;
        }
        try {
            string folder = memcardFolder;
            Directory.CreateDirectory(folder);
            for (int card = 1; card <= 2; card++) {
                string local = MemoryCardPath(card);
                string shared = Path.Combine(folder, "memcard" + card + ".mcd");
                var localImage = File.Exists(local) ? ReadCardImage(local) : null;
                var sharedImage = File.Exists(shared) ? ReadCardImage(shared) : null;
                if ((File.Exists(shared) && sharedImage == null) || (File.Exists(local) && localImage == null))
                    throw new IOException("Cartão " + card + " inválido. Os arquivos foram preservados.");
                // A missing local card is first restored from its .bak file when one exists, e.g.
                // memcard1.mcd.bak, before the two sides are compared.
                if (localImage == null && File.Exists(local + ".bak")) {
                    localImage = ReadCardImage(local + ".bak");
                    if (localImage == null) throw new IOException("Backup do cartão inválido.");
                    WriteAtomic(local, localImage);
                }
                string localState = Fingerprint(localImage);
                string sharedState = Fingerprint(sharedImage);
                string last = memcardSynced[card - 1];
                // Equal sides, including both missing, only refresh the recorded fingerprint.
                if (localState == sharedState) { memcardSynced[card - 1] = localState; continue; }
                // Example: with last = A, shared still A and local now B, only the launcher's card
                // changed, so B is written to the folder; with last = A, local A and shared B, B
                // is copied into the launcher.
                bool keepLocal, askUser = false;
                // keepLocal true means the local image is written to the folder. So a missing
                // shared file is filled from local, and a side equal to the last synced
                // fingerprint is the one replaced.
                if (sharedImage == null) keepLocal = true;
                else if (localImage == null) keepLocal = false;
                else if (last != "" && sharedState == last) keepLocal = true;
                else if (last != "" && localState == last) keepLocal = false;
                else {
                    var answer = MessageBox.Show(this, "O cartão " + card + " está diferente no launcher e na pasta " + memcardFolder
                        + ".\n\nSim: usar o da pasta (alterado em " + File.GetLastWriteTime(shared).ToString("dd/MM HH:mm")
                        + ")\nNão: manter o do launcher (alterado em " + File.GetLastWriteTime(local).ToString("dd/MM HH:mm")
                        + ")\n\nO que não for escolhido fica guardado como backup.",
                        "Memory Card", beforeGame ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer == DialogResult.Cancel) return false;
                    // "No" keeps the launcher's copy, which means writing local over shared, hence
                    // keepLocal is true. Cancel is offered only before a game; after a game one
                    // side must be chosen.
                    keepLocal = answer == DialogResult.No; askUser = true;
                }
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Backups of the side being replaced are made only when the user chose, since an
                // automatic choice replaces a side that still equals the last synced state.
                if (keepLocal) {
                    if (sharedImage != null && askUser) File.Copy(shared, Path.Combine(folder, "memcard" + card + ".antes-sincronizar-" + stamp + ".bak"), true);
                    WriteAtomic(shared, localImage); memcardSynced[card - 1] = localState;
                } else {
                    if (localImage != null && askUser) File.Copy(local, Path.Combine(MemoryCardFolder, "memcard" + card + ".antes-sincronizar-" + stamp + ".bak"), true);
                    WriteAtomic(local, sharedImage); memcardSynced[card - 1] = sharedState;
                }
            }
            SaveTvPreferences();
            return true;
        } catch (IOException error) {
            status.Text = "Não foi possível sincronizar os cartões: " + error.Message;
        } catch (UnauthorizedAccessException error) {
            status.Text = "Sem permissão para sincronizar os cartões: " + error.Message;
        }
        MessageBox.Show(this, status.Text, "Memory Card");
        return false;
    }
    /// <summary>
    /// Counts directory frames 1-15 whose state byte has high nibble 5, reading only the first
    /// 0x800 bytes (16 frames of 0x80). Only raw images pass because "MC" must be at byte 0. A
    /// missing file, a read shorter than 0x800 bytes, another header or a read error gives -1.
    /// </summary>
    private static int UsedMemoryBlocks(string path) {
        try {
            if (!File.Exists(path)) return -1;
            byte[] header = new byte[0x800];
            using (var stream = File.OpenRead(path))
                if (stream.Read(header, 0, header.Length) < header.Length || header[0] != 'M' || header[1] != 'C')
                    return -1;
            int used = 0;
            for (int block = 1; block <= 15; block++)
                if ((header[block * 0x80] & 0xf0) == 0x50) used++;
            return used;
        } catch (IOException) {
            return -1;
        } catch (UnauthorizedAccessException) {
            return -1;
        }
    }
    /// <summary>
    /// Builds the one-line card summary: each save with its block count, the total blocks used out
    /// of 15 and the local write time. The total is the sum of the saves' chain lengths, e.g. saves
    /// of 1 and 3 blocks give "4 de 15 blocos".
    /// </summary>
    private string DescribeMemoryCard(string path) {
        if (!File.Exists(path)) return "Criado ao jogar pela primeira vez.";
        var saves = ReadCardSaves(path);
        if (saves == null) return "Arquivo danificado: o jogo usa o backup automático.";
        int used = saves.Sum(save => save.Blocks.Count);
        string contents = saves.Count == 0 ? "vazio"
            : string.Join(" · ", saves.Select(save => SaveName(save) + " (" + save.Blocks.Count + (save.Blocks.Count == 1 ? " bloco)" : " blocos)")).ToArray());
        return contents + " · " + used + " de 15 blocos · salvo em " + File.GetLastWriteTime(path).ToString("dd/MM HH:mm");
    }
    /// <summary>
    /// Game 2 uses its own stored key. For game 1, combo index 0 (or no selection) means no bezel.
    /// Indexes from 1 up to FirstImportedBezel - 1 map to BuiltInBezelKeys[i - 1], and higher
    /// indexes map to imported files by file name. An index past the file list yields no bezel.
    /// </summary>
    private string TvBezelKey(int game) {
        if (game == 2) return gt2Bezel;
        int i = bezelChoice.SelectedIndex;
        if (i <= 0) return "";
        if (i < FirstImportedBezel) return BuiltInBezelKeys[i - 1];
        int j = i - FirstImportedBezel;
        return j < bezelFiles.Count ? Path.GetFileName(bezelFiles[j]) : "";
    }
    /// <summary>
    /// The order here is the order TvStepBezel moves through: no bezel first, then the styles with
    /// -gt2 appended for game 2, and, for game 1 only, imported bezel file names.
    /// </summary>
    private System.Collections.Generic.List<string> TvBezelChoices(int game) {
        var keys = new System.Collections.Generic.List<string> { "" };
        keys.AddRange(BezelStyles.Select(style => game == 2 ? style + "-gt2" : style));
        if (game == 1) keys.AddRange(bezelFiles.Select(Path.GetFileName));
        return keys;
    }
    /// <summary>
    /// Strips a 4-character -gt2 suffix before looking up the style, so "x-gt2" for a known style x
    /// shows that style's name plus " · GT2". Unknown keys are shown as a file name without
    /// extension.
    /// </summary>
    private static string TvBezelName(string key) {
        if (string.IsNullOrEmpty(key)) return "Sem moldura";
        bool gt2 = key.EndsWith("-gt2");
        int style = Array.IndexOf(BezelStyles, gt2 ? key.Substring(0, key.Length - 4) : key);
        return style >= 0 ? BezelStyleNames[style] + (gt2 ? " · GT2" : "") : Path.GetFileNameWithoutExtension(key);
    }
    /// <summary>
    /// Game 2's key is kept in the TV preferences, while game 1's goes through SelectBezel (null
    /// meaning none) and the main preferences. Either way the TV view is redrawn when it exists.
    /// </summary>
    private void TvSetBezel(int game, string key) {
        if (game == 2) {
            gt2Bezel = key;
            SaveTvPreferences();
        } else {
            SelectBezel(key == "" ? null : key);
            SavePreferences();
        }
        if (tv != null) tv.Invalidate();
    }
    /// <summary>
    /// Moves step places through TvBezelChoices from the current key, treating an unknown key as
    /// index 0. With wrap, 4 choices, index 0 and step -1 give (-1 + 4) % 4 = 3; without wrap the
    /// same step leaves the bezel unchanged.
    /// </summary>
    private void TvStepBezel(int game, int step, bool wrap) {
        var keys = TvBezelChoices(game);
        int index = keys.IndexOf(TvBezelKey(game));
        if (index < 0) index = 0;
        int next = index + step;
        if (wrap) next = (next + keys.Count) % keys.Count;
        if (next < 0 || next >= keys.Count) return;
        TvSetBezel(game, keys[next]);
    }
}

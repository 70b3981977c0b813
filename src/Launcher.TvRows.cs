/*
 * Builds the rows for one page of the TV-style settings menu for one game, chosen by the section
 * number: cases 0 to 5 fill their own pages and any other value falls to the default page of
 * language, region and diagnostic rows. Most rows hold delegates for help, current value, option
 * list, stepping and activation, so they read and write launcher state when those delegates are
 * called. Each call creates one BezelPicker, which the bezel row, both memory-card menus and every
 * save-state entry share. The advanced graphics rows are added only while graphicsAdvanced is
 * true, so a list built before that flag changes does not contain them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;

#pragma warning disable CS0649
#pragma warning disable CS0169, CS0414, CS0618

sealed partial class Launcher : Form {
    /// <summary>
    /// Returns a new list on every call; section picks the page and game is passed on to the bezel
    /// picker, the PNG import condition and the achievement rows.
    /// </summary>
    List<TvRow> TvRows(int section, int game) {
        // Created on every call, but only the rows in sections 3 and 4 refer to it; in the other
        // sections it goes unused.
        var bezelPicker = new BezelPicker { game = game, Owner = this };
        var rows = new List<TvRow>();
        switch (section) {
            case 0:
                rows.Add(TvGroup("Qualidade"));
                rows.Add(new TvRow {
                    Title = "Perfil",
                    Help = GetRecommendedProfileHint,
                    Value = GetProfileName,
                    Options = GetProfileChoices,
                    Change = StepProfile,
                    Activate = CycleProfile
                });
                // TvChoice takes a title, an existing launcher control and a help delegate, so the
                // row's options come from that control.
                rows.Add(TvChoice("Resolução interna", scale, GetSharpnessHelp));
                rows.Add(TvGroup("Tela"));
                rows.Add(TvChoice("Proporção", aspect, GetAspectHelp));
                rows.Add(TvInfo("Cor do jogo", GetColorDepthLabel));
                rows.Add(new TvRow {
                    Title = "Ajustes avançados",
                    Value = GetGraphicsToggleLabel,
                    Activate = ToggleGraphicsAdvanced
                });
                // Everything in this block is left out of the list unless graphicsAdvanced was
                // already true when this method ran.
                if (graphicsAdvanced) {
                    rows.Add(TvChoice("Placa de vídeo", videoAdapter, GetAdapterStatus));
                    rows.Add(TvChoice("Apresentação gráfica", rendererChoice, GetRendererHelp));
                    // The TvCombined calls share one argument order: title, labels, index getter,
                    // index setter, help, and a predicate that decides whether the row is usable
                    // (here UsesModernRuntime).
                    rows.Add(TvCombined("Desenho do jogo", DrawNames, GetDrawMode, SetDrawMode, GetDrawModeHelp, UsesModernRuntime));
                    rows.Add(TvToggle("Sincronização vertical", videoSync,
                        "Evita cortes na imagem. Com G-SYNC, FreeSync ou Smooth Motion no driver, pode ficar desligada."));
                    // The seven labels are built from outputFilter items 0, 1, 3 and 4 plus three
                    // CAS labels placed where item 2 would be. List positions past 1 therefore do
                    // not match the combo's item indices; for example, list position 5 shows
                    // outputFilter item 3. Any mapping between them happens in
                    // GetOutputFilterIndex and SetOutputFilterIndex.
                    rows.Add(TvCombined("Filtro de saída", new[]{
                        outputFilter.GetItemText(outputFilter.Items[0]),
                        outputFilter.GetItemText(outputFilter.Items[1]),
                        "AMD CAS · 8× · nitidez leve",
                        "AMD CAS · 8× · nitidez média",
                        "AMD CAS · 8× · nitidez forte",
                        outputFilter.GetItemText(outputFilter.Items[3]),
                        outputFilter.GetItemText(outputFilter.Items[4])
                    }, GetOutputFilterIndex, SetOutputFilterIndex, DescribeCurrentFilter, IsOutputFilterEnabled));
                    rows.Add(TvChoice("Filtro de texturas", textureFilter, GetFilterHelp));
                    rows.Add(TvCombined("Cores", ColorNames, GetColorGradeIndex, SetColorGradeIndex, GetColorHelp, IsColorGradeEnabled));
                    rows.Add(TvCombined("Letras e HUD", new[]{"Originais","Suaves","HD"},
                        GetTextureQuality, SetTextureQuality, GetTextureHelp, IsSmoothHudEnabled));
                    // Marked as a toggle but also given its own Change delegate; with no Options
                    // list, its value text comes only from GetDrawDistanceLabel.
                    rows.Add(new TvRow {
                        Title = "Distância de desenho (GT2)",
                        Help = GetReplayDistanceHelp,
                        Value = GetDrawDistanceLabel,
                        Change = SetDrawDistance,
                        Activate = ToggleDrawDistance,
                        Toggle = true
                    });
                    rows.Add(new TvRow {
                        Title = "Corridas a 60 fps",
                        Toggle = true,
                        Help = GetRaces60Help,
                        Value = GetRaces60Label,
                        Enabled = IsRaces60Enabled,
                        Change = SetRaces60,
                        Activate = ToggleRaces60
                    });
                    rows.Add(TvToggle("Cor de 24 bits", trueColor, "Degradês lisos no céu e nas sombras, sem a trama de pontos do PlayStation."));
                    rows.Add(TvCombined("Geometria", new[]{"Original","Estável (PGXP)","Estável + perspectiva"},
                        GetPgxpLevel, SetPgxpLevel, GetPgxpHelp, IsPgxpEnabled));
                    // Anti-aliasing is gated by IsAntiAliasingEnabled, while the next row, bloom,
                    // is gated by IsModernRuntimeActive, so the two can be available at different
                    // times.
                    rows.Add(new TvRow {
                        Title = "Anti-serrilhado",
                        Help = GetAntiAliasingHelp,
                        Value = GetAntiAliasingName,
                        Options = GetAntiAliasingOptions,
                        Enabled = IsAntiAliasingEnabled,
                        Change = StepAntiAliasing,
                        Activate = CycleAntiAliasing
                    });
                    rows.Add(new TvRow {
                        Title = "Brilho das luzes",
                        Help = GetBloomHelp,
                        Value = GetBloomLabel,
                        Options = GetBloomOptions,
                        Enabled = IsModernRuntimeActive,
                        Change = StepBloom,
                        Activate = CycleBloom
                    });
                    rows.Add(TvToggle("Menos cintilação ao longe", textureLod, "Asfalto, cercas e placas distantes param de tremer em movimento."));
                    rows.Add(TvToggle("Altura em escala inteira", integerScaling, "Só com pixels originais ou CRT. FSR e CAS usam a tela inteira."));
                }
                break;
            // Window, in-game overlay, sound, video and interface rows.
            case 1:
                rows.Add(TvGroup("Janela e monitor"));
                rows.Add(TvToggle("Jogar em tela cheia", fullscreenAtStartup, "Esc volta à janela; Select + Start abre o menu da sessão."));
                rows.Add(TvChoice("Monitor do launcher", monitorChoice, GetMonitorHelp));
                rows.Add(TvGroup("Durante o jogo"));
                rows.Add(TvCombined("Painel ao jogar", new[] { "Desligado", "À direita", "À esquerda" },
                    GetStartupOverlayIndex, SetStartupOverlayIndex, GetOverlayHelp, IsStartupOverlayEnabled));
                rows.Add(new TvRow {
                    Title = "Velocímetro em km/h",
                    Toggle = true,
                    Help = GetMetricSpeedometerHelp,
                    Value = GetMetricSpeedometerLabel,
                    Enabled = IsMetricSpeedometerEnabled,
                    Change = SetMetricSpeedometer,
                    Activate = ToggleMetricSpeedometer
                });
                // The list begins with "Desligado" and then adds one label per fpsPosition item,
                // so it is one entry longer than the combo: with three positions there are four
                // options and index 0 means off.
                rows.Add(TvCombined("Contador de FPS", new[] { "Desligado" }.Concat(fpsPosition.Items.Cast<object>().Select(item => GetFpsPositionText(item))).ToArray(),
                    GetFpsIndex, SetFpsIndex, GetFpsHelp, IsFpsEnabled));
                rows.Add(TvGroup("Som e vídeos"));
                // Volume is the only row here that also supplies a Level delegate, next to its
                // text value and option list.
                rows.Add(new TvRow {
                    Title = "Volume inicial",
                    Help = GetVolumeHelp,
                    Value = GetVolumeText,
                    Level = GetVolumeValue,
                    Options = GetVolumeOptions,
                    Change = StepVolume,
                    Activate = CycleVolume
                });
                // The four labels combine two smoothing choices with two aspect choices, in
                // smooth-then-original order.
                rows.Add(TvCombined("Vídeos (FMV)", new[] {
                    "Suaves · sempre 4:3", "Suaves · na proporção do jogo",
                    "Pixels originais · sempre 4:3", "Pixels originais · na proporção do jogo"
                }, GetMovieFilterIndex, SetMovieFilterIndex, GetMovieFilterHelp, IsMovieFilterEnabled));
                rows.Add(TvGroup("Imagem e interface"));
                rows.Add(TvToggle("Recortar bordas", cropEdges, "Corta 2,5% de cada lado, como as TVs de tubo faziam."));
                rows.Add(new TvRow {
                    Title = "Nitidez em telas com escala",
                    Toggle = true,
                    Help = GetDpiHelp,
                    Value = GetDpiText,
                    Change = SetDpiPreference,
                    Activate = ToggleDpiPreference
                });
                rows.Add(new TvRow {
                    Title = "Tamanho da interface",
                    Help = GetUiSizeHelp,
                    Value = GetUiSizeText,
                    Options = GetUiSizeOptions,
                    Change = StepUiSize,
                    Activate = CycleUiSize
                });
                break;
            // Player names and shortcut labels are read-only info rows; only the second-controller
            // toggle and the refresh action change anything.
            case 2:
                rows.Add(TvGroup("Jogadores"));
                rows.Add(TvInfo("Jogador 1", GetPlayerOneName));
                rows.Add(TvInfo("Jogador 2", GetPlayerTwoName));
                rows.Add(TvToggle("Ativar controle 2", enablePlayerTwo, "Desligue se um segundo controle atrapalhar o primeiro."));
                rows.Add(TvAction("Procurar controles", "Atualizar", RefreshControllers, "Use depois de ligar ou trocar um controle."));
                rows.Add(TvGroup("Atalhos"));
                rows.Add(TvInfo("Menu da sessão no jogo", GetSelectStartLabel, "Também abre com Esc no teclado."));
                rows.Add(TvInfo("Tela cheia", GetFullscreenKeyLabel));
                rows.Add(TvInfo("Salvar / carregar estado", GetSaveStateKeysLabel));
                rows.Add(TvInfo("Teclado no jogo", GetControlsHintLabel, "Direção, Start, confirmar e voltar."));
                break;
            // The bezel row delegates entirely to the shared picker, so its value, choices and
            // stepping all reflect the game given to the picker.
            case 3:
                rows.Add(TvGroup("Moldura do jogo"));
                rows.Add(new TvRow {
                    Title = "Moldura lateral",
                    Help = GetFullscreenHelp,
                    Value = bezelPicker.CurrentBezelName,
                    Options = bezelPicker.BezelChoiceNames,
                    Change = bezelPicker.StepBezel,
                    Activate = bezelPicker.StepBezelForward
                });
                // The PNG import action appears only when game is 1; for any other game the page
                // has only the bezel row.
                if (game == 1) rows.Add(TvAction("Moldura em PNG", "Importar", ImportBezelsAndRebuild, "Acrescenta imagens suas à lista de molduras."));
                break;
            // Memory cards, the card folder, and the list of saved states.
            case 4:
                rows.Add(TvGroup("Cartões compartilhados"));
                // Runs exactly twice and builds a separate menu object for cards 1 and 2, each
                // tied to the shared picker.
                for (int card = 1; card <= 2; card++) {
                    var menu = new MemoryCardMenu { Picker = bezelPicker, card = card };
                    // card is assigned before the path is computed, because the path is derived
                    // from menu.card.
                    menu.path = MemoryCardPath(menu.card);
                    menu.actions = new[] { "Exportar", "Importar", "Formatar" };
                    // The starting selection is read from the menu only after card, path and
                    // actions have been assigned.
                    menu.selected = menu.MemoryActionIndex;
                    // The title is the translated word followed by the card number, e.g. the
                    // translation of "Cartão" plus " 2"; the card rows use IsIdle for
                    // availability, while the folder row below uses CanInteract.
                    rows.Add(new TvRow { Title = $"{Translate("Cartão")} {menu.card}",
                        Help = menu.Description,
                        Value = menu.SelectedAction,
                        Options = menu.ActionNames,
                        Enabled = IsIdle,
                        Change = menu.StepAction,
                        Activate = menu.RunSelectedAction
                    });
                }
                rows.Add(new TvRow {
                    Title = "Pasta dos cartões",
                    Help = GetMemcardFolderHelp,
                    Value = GetMemcardFolderName,
                    Enabled = CanInteract,
                    Change = SetMemcardFolderReset,
                    Activate = ResetOrChooseMemcardFolder
                });
                rows.Add(TvAction("Abrir pasta dos Memory Cards", "Abrir", OpenMemoryCardFolder, "Pasta dos cartões compartilhados pelos três discos."));
                rows.Add(TvGroup("Estados rápidos"));
                rows.Add(TvInfo("Estados salvos", GetSavedStateText, "Valem só para esta versão do jogo e não vão para outros aparelhos. O progresso fica no Memory Card."));
                // Adds one row per entry in savedStatePaths, in list order; an empty list leaves
                // only the info row above.
                for (int p = 0; p < savedStatePaths.Count; p++) {
                    var info = new SaveStateInfo { Picker = bezelPicker, state = savedStatePaths[p] };
                    // The number comes from the file name without its extension, with every "slot"
                    // removed and leading zeros trimmed, then padded back to at least one
                    // character: "slot03" becomes "3", and "slot00" trims to empty and pads to
                    // "0". Activate is NoOp, so these rows only carry StatePath and a timestamp.
                    rows.Add(new TvRow { Title = Translate("Estado") + " " + Path.GetFileNameWithoutExtension(info.state).Replace("slot", "").TrimStart('0').PadLeft(1, '0'),
                        Value = info.SaveTimestamp,
                        StatePath = info.state,
                        Activate = NoOp });
                }
                break;
            // The achievement rows are appended to the same list right after the group header.
            case 5:
                rows.Add(TvGroup("Conta e conquistas"));
                AddAchievementRows(rows, game);
                break;
            // Every section number not matched above lands here, including negative values.
            default:
                rows.Add(TvCombined("Idioma do launcher", LanguageNames, GetUiLanguage, SetUiLanguage, GetLanguageHelp, AlwaysAvailable));
                // The header row and the three game rows all list United States NTSC first and
                // Europe PAL second, so each product code sits under its region label.
                rows.Add(new TvRow { Title = "Jogo", Regions = new[]{
                    "Estados Unidos (NTSC)", "Europa (PAL)"}, Info = true});
                rows.Add(new TvRow { Title = "Gran Turismo 1", Regions = new[]{
                    "SCUS-94194  ·  Rev 1", "SCES-00984"}, Info = true});
                rows.Add(new TvRow { Title = "Gran Turismo 2 — Arcade", Regions = new[]{
                    "SCUS-94455  ·  v1.1", "SCES-02380"}, Info = true});
                rows.Add(new TvRow { Title = "Gran Turismo 2 — Simulação", Regions = new[]{
                    "SCUS-94488  ·  v1.2", "SCES-12380"}, Info = true});
                // GetEmptyText supplies the value, so this row carries its information only
                // through the help text.
                rows.Add(TvInfo("Execução no Windows", GetEmptyText,
                    "GT1: híbrido nos EUA e interpretador no PAL. GT2 Arcade e Simulação: interpretador do GT Recomp em NTSC e PAL."));
                rows.Add(TvGroup("Arquivos e diagnóstico"));
                rows.Add(TvAction("Pasta do jogo", "Abrir", OpenGameFolder, "Imagens de disco dos dois jogos."));
                rows.Add(TvAction("Log global", "Abrir", OpenGlobalGameLog, "Registros das sessões dos discos americanos e europeus."));
                break;
        }
        // Rows come back in the order they were added; nothing here sorts or filters them.
        return rows;
    }
}

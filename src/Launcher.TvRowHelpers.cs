using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

// The helpers the settings rows of TvRows name, each over the state it shows.
internal sealed partial class Launcher : Form {
    static IEnumerable<string> GetAntiAliasingOptions() { return AaNames; }
    bool IsAntiAliasingEnabled() { return gpuAntiAliasing.Enabled; }
    // Row index 0 is off, 1 FXAA (aaMode 0), 2 SMAA (aaMode 1); turning it off keeps aaMode.
    int GetAntiAliasingIndex() { return gpuAntiAliasing.Checked ? aaMode + 1 : 0; }

    /// <summary>
    /// Index 0 unchecks gpuAntiAliasing but leaves aaMode alone, so turning it back on returns to
    /// the last mode. Every call saves, even when nothing changed.
    /// </summary>
    void SetAntiAliasing(int i) {
        gpuAntiAliasing.Checked = i > 0;
        if (i > 0) { aaMode = i - 1; }
        SaveTvPreferences();
    }

    /// <summary>
    /// A step that would leave the list is dropped without saving, so left on off and right on the
    /// last mode do nothing.
    /// </summary>
    void StepAntiAliasing(int step) {
        int next = GetAntiAliasingIndex() + step;
        if (next >= 0 && next < AaNames.Length) { SetAntiAliasing(next); }
    }

    /// <summary>
    /// Wraps through off. With three names, index 2 plus 1 gives 0.
    /// </summary>
    void CycleAntiAliasing() { SetAntiAliasing((GetAntiAliasingIndex() + 1) % AaNames.Length); }
    static string GetBloomHelp() { return "Acende um halo em volta de faróis, postes e do sol."; }
    string GetBloomLabel() { return BloomNames[bloomLevel]; }
    static IEnumerable<string> GetBloomOptions() { return BloomNames; }
    bool IsModernRuntimeActive() { return UseModernRuntime; }

    /// <summary>
    /// Steps past either end are ignored, and only a real change is saved.
    /// </summary>
    void StepBloom(int step) {
        int next = bloomLevel + step;
        if (next >= 0 && next < BloomNames.Length) { bloomLevel = next; SaveTvPreferences(); }
    }

    /// <summary>
    /// From the last level the step is -bloomLevel, which lands on 0. Anywhere else it moves one
    /// level up.
    /// </summary>
    void CycleBloom() { StepBloom(bloomLevel + 1 < BloomNames.Length ? 1 : -bloomLevel); }
    static string GetMonitorHelp() { return "Tela em que o launcher abre maximizado; Automático deixa o Windows escolher."; }
    // Entries 1 and 2 are panel positions 0 (right) and 1 (left); any other position shows as right.
    int GetStartupOverlayIndex() { return !showOverlayAtStartup.Checked ? 0 : panelPosition.SelectedIndex == 1 ? 2 : 1; }

    /// <summary>
    /// Index 0 unchecks the overlay but keeps panelPosition, so the side chosen before comes back
    /// when it is turned on again.
    /// </summary>
    void SetStartupOverlayIndex(int i) {
        showOverlayAtStartup.Checked = i > 0;
        if (i > 0) { panelPosition.SelectedIndex = i - 1; }
    }

    static string GetOverlayHelp() { return "Abre o painel de jogo ao lado da imagem, com vídeo, estados rápidos, volume e moldura."; }
    bool IsStartupOverlayEnabled() { return showOverlayAtStartup.Enabled; }
    static string GetMetricSpeedometerHelp() { return "Troca mph por km/h nos discos americanos; os europeus já mostram km/h."; }
    string GetMetricSpeedometerLabel() { return metricSpeedometer.Checked ? "Ligado" : "Desligado"; }
    bool IsMetricSpeedometerEnabled() { return metricSpeedometer.Enabled; }
    /// <summary>
    /// Any positive step turns km/h on, and zero or a negative step turns it off.
    /// </summary>
    void SetMetricSpeedometer(int step) { metricSpeedometer.Checked = step > 0; }
    void ToggleMetricSpeedometer() { metricSpeedometer.Checked = !metricSpeedometer.Checked; }
    string GetFpsPositionText(object item) { return fpsPosition.GetItemText(item); }
    /// <summary>
    /// Position item n shows as entry n+1. An unselected position (-1) while checked reads as 0,
    /// the same as off.
    /// </summary>
    int GetFpsIndex() { return showFps.Checked ? fpsPosition.SelectedIndex + 1 : 0; }

    /// <summary>
    /// Mirror of GetFpsIndex. Entry 3 checks showFps and selects position 2, and entry 0 leaves the
    /// position as it was.
    /// </summary>
    void SetFpsIndex(int i) {
        showFps.Checked = i > 0;
        if (i > 0) { fpsPosition.SelectedIndex = i - 1; }
    }

    static string GetFpsHelp() { return "Conta os quadros apresentados pelo runtime."; }
    bool IsFpsEnabled() { return showFps.Enabled; }
    static string GetVolumeHelp() { return "Volume com que o jogo começa; durante a partida, ajuste no painel de jogo."; }
    string GetVolumeText() { return defaultVolume.Value + "%"; }
    int GetVolumeValue() { return defaultVolume.Value; }
    /// <summary>
    /// Twenty-one labels, 0% to 100% in steps of 5.
    /// </summary>
    static IEnumerable<string> GetVolumeOptions() { return Enumerable.Range(0, 21).Select(i => i * 5 + "%"); }
    // Left/right move 5 points and stop at the ends; Enter adds 10 and wraps from 100 to 0.
    void StepVolume(int step) { defaultVolume.Value = Math.Max(0, Math.Min(100, defaultVolume.Value + step * 5)); }
    /// <summary>
    /// A value off the 10 grid stops at 100 before wrapping, so 95 goes to 100 and then to 0.
    /// </summary>
    void CycleVolume() { defaultVolume.Value = defaultVolume.Value >= 100 ? 0 : Math.Min(100, defaultVolume.Value + 10); }
    // Entry = filter × 2 + aspect: filter 0 smooth, 1 original pixels; aspect 0 keeps 4:3, 1 follows the game.
    int GetMovieFilterIndex() { return Math.Max(0, movieFilter.SelectedIndex) * 2 + (movieFourThree.Checked ? 0 : 1); }

    /// <summary>
    /// Inverse of GetMovieFilterIndex. Entry 3 selects filter 1 and clears movieFourThree. A filter
    /// with no selection (-1) reads back there as filter 0.
    /// </summary>
    void SetMovieFilterIndex(int i) {
        movieFilter.SelectedIndex = i / 2;
        movieFourThree.Checked = i % 2 == 0;
    }

    static string GetMovieFilterHelp() { return "Abertura e vídeos do jogo: suavizados ou em pixels originais, em 4:3 ou na proporção escolhida."; }
    bool IsMovieFilterEnabled() { return movieFilter.Enabled; }
    static string GetDpiHelp() { return "Deixa o launcher nítido com a escala do Windows acima de 100%; vale ao abrir o launcher de novo."; }
    string GetDpiText() { return dpiPreference ? "Ligado" : "Desligado"; }

    /// <summary>
    /// Right turns it on and left turns it off. The value is saved at once but only applies the
    /// next time the launcher opens.
    /// </summary>
    void SetDpiPreference(int step) {
        dpiPreference = step > 0;
        SaveTvPreferences();
    }

    void ToggleDpiPreference() {
        dpiPreference = !dpiPreference;
        SaveTvPreferences();
    }

    static string GetUiSizeHelp() { return "Tamanho dos textos e botões do launcher."; }
    string GetUiSizeText() { return UiSizeNames[uiSize]; }
    static IEnumerable<string> GetUiSizeOptions() { return UiSizeNames; }

    /// <summary>
    /// Out-of-range steps return before saving, so nothing is saved or rebuilt at either end.
    /// </summary>
    void StepUiSize(int step) {
        int next = uiSize + step;
        if (next < 0 || next >= UiSizeNames.Length) { return; }
        uiSize = next;
        SaveTvPreferences();
        // The rows are laid out again at the new size.
        tv.Rebuild(false);
    }

    /// <summary>
    /// Wraps from the last size to the first, as CycleBloom does.
    /// </summary>
    void CycleUiSize() { StepUiSize(uiSize + 1 < UiSizeNames.Length ? 1 : -uiSize); }
    string GetPlayerOneName() { return TvPlayer(0); }
    string GetPlayerTwoName() { return TvPlayer(1); }

    /// <summary>
    /// Starts the async state machine by hand, with State -1 marking it as not yet run. Start runs
    /// it on this thread up to its first await, and this method then returns without waiting for
    /// the rest.
    /// </summary>
    void RefreshControllers() {
        ControllerRefresher refresher = new ControllerRefresher { Owner = this, Builder = AsyncVoidMethodBuilder.Create(), State = -1 };
        refresher.Builder.Start(ref refresher);
    }

    static string GetSelectStartLabel() { return "Select + Start"; }
    static string GetFullscreenKeyLabel() { return "F11"; }
    static string GetSaveStateKeysLabel() { return "F5 / F9"; }
    // Direction, Start, confirm and back, in the order of the row's help.
    static string GetControlsHintLabel() { return "Setas · Enter · X · Z"; }
    static string GetFullscreenHelp() { return "Disponível em tela cheia na proporção 4:3 original."; }

    void ImportBezelsAndRebuild() {
        ImportBezels();
        tv.Rebuild(false);
    }

    /// <summary>
    /// IsIdle and CanInteract both test busy, so the card rows and the folder row are disabled
    /// while it is set.
    /// </summary>
    bool IsIdle() { return !busy; }
    bool CanInteract() { return !busy; }

    string GetMemcardFolderHelp() {
        return memcardFolder == "" ? "Confirme para sincronizar os cartões com outra pasta, como o OneDrive." : "Cartões sincronizados com esta pasta. Confirme para trocar; ← → escolhe voltar à pasta padrão.";
    }

    /// <summary>
    /// A pending reset is shown first. Otherwise an empty memcardFolder means the default folder.
    /// </summary>
    string GetMemcardFolderName() { return tvFolderReset ? "Voltar à pasta padrão" : memcardFolder == "" ? "Pasta padrão" : memcardFolder; }
    // Left/right switch Enter between choosing a folder and going back to the default one; without
    // an external folder there is nothing to go back from.
    void SetMemcardFolderReset(int step) { tvFolderReset = memcardFolder != "" && !tvFolderReset; }

    /// <summary>
    /// Without a pending reset, Enter opens the folder picker. A reset also clears the flag, so the
    /// row goes back to the default folder name and the next Enter chooses a folder again.
    /// </summary>
    void ResetOrChooseMemcardFolder() {
        if (!tvFolderReset) { ChooseMemoryCardFolder(); return; }
        tvFolderReset = false;
        memcardFolder = "";
        // As in ChooseMemoryCardFolder, a later folder is first synced without history.
        for (int i = 0; i < memcardSynced.Length; i++) { memcardSynced[i] = ""; }
        SaveTvPreferences();
    }

    /// <summary>
    /// The folder is created first so it can be opened before any card has been written there. An
    /// existing folder is left as it is.
    /// </summary>
    void OpenMemoryCardFolder() {
        Directory.CreateDirectory(MemoryCardFolder);
        OpenLocalItem(MemoryCardFolder);
    }

    /// <summary>
    /// Zero shows Nenhum and one uses the singular noun, so three paths read as 3 followed by the
    /// translated estados.
    /// </summary>
    string GetSavedStateText() { return savedStatePaths.Count == 0 ? "Nenhum" : savedStatePaths.Count + " " + Translate(savedStatePaths.Count == 1 ? "estado" : "estados"); }
    static void NoOp() { }
    static int GetUiLanguage() { return uiLanguage; }
    static string GetLanguageHelp() { return "Idioma dos menus do launcher; o jogo segue o idioma do disco."; }
    static bool AlwaysAvailable() { return true; }
    static string GetEmptyText() { return ""; }

    void OpenGameFolder() {
        Directory.CreateDirectory(GameFolder);
        OpenLocalItem(GameFolder);
    }
}

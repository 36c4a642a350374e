/*
 * Supplies the user-interface text for five languages and remembers which language is active. A
 * single static choice, Current, drives every lookup. T and F pick one column from the keyed
 * string table, and L chooses among five strings passed in directly. LocalizeGameMetadata fills a
 * game entry's title, genre and description from built-in text, matched by substrings of a raw
 * name. LoadSavedLanguage sets Current from a two-letter code in saves/language.cfg under a base
 * directory, or from the operating system's UI culture when that file is absent, and SaveLanguage
 * writes the code back through ShortCode so the two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LorvaRen
{
    /// <summary>
    /// Static holder with no instance state; every method reads the shared Current field, so if
    /// LoadSavedLanguage is never called, lookups simply use the Azerbaijani default.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Its integer value is used directly as a column index into Table and into the per-game
        /// arrays in LocalizeGameMetadata. So the AppLang numbering has to match the column order
        /// those arrays use: Azerbaijani, Turkish, English, Russian, Spanish. As a public writable
        /// field, any code can assign it without persisting the choice; only SaveLanguage also
        /// writes the config file. Text produced before a change is not rewritten.
        /// </summary>
        public static AppLang Current = AppLang.AZ;

        /// <summary>
        /// Maps each UI key to one string per language, in the column order Azerbaijani, Turkish,
        /// English, Russian, Spanish, which T reads by casting Current to an int. Keys use the
        /// dictionary's default ordinal, case-sensitive comparison, so "btn_play" does not find
        /// "Btn_Play". Entries holding {0}, {1} or {2} placeholders are formatted through F, which
        /// needs at least as many arguments as the highest placeholder index plus one;
        /// Status_Ready, for instance, needs three. Some rows, such as the Btn_Fg pair and the
        /// engine menu labels, carry identical text in every column.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "Tab_All", new string[] {"Hamısı", "Tümü", "All", "Все", "Todos"} },
            { "Btn_Captures", new string[] {"Çəkilişlər", "Kayıtlar", "Captures", "Записи", "Capturas"} },
            { "Btn_OpenGame", new string[] {"Oyun aç", "Oyun aç", "Open ROM", "Открыть игру", "Abrir juego"} },
            { "Btn_Play", new string[] {"Oyna", "Oyna", "Play", "Играть", "Jugar"} },
            { "Btn_ResumeGame", new string[] {"Oyuna davam et", "Oyuna devam et", "Resume game", "Продолжить", "Continuar"} },
            { "Btn_StartSaved", new string[] {"Yaddaşdan başla (F8)", "Kayıttan başlat (F8)", "Load state (F8)", "Из сохранения (F8)", "Cargar partida (F8)"} },
            { "Btn_CloseGame", new string[] {"Oyunu bağla", "Oyunu kapat", "Close game", "Закрыть игру", "Cerrar juego"} },
            { "Shelf_Title", new string[] {"Oyun Kitabxanası", "Oyun Kütüphanesi", "Game Library", "Библиотека игр", "Biblioteca de Juegos"} },
            { "Shelf_Hint", new string[] {"Sürüşdürmək üçün siçanla tutub çəkin, çarxı fırladın və ya oxlardan istifadə edin", "Kaydırmak için fareyle sürükleyin, tekerleği çevirin veya okları kullanın", "Drag with mouse, scroll wheel, or click arrows to browse", "Перетаскивайте мышью, крутите колесо или используйте стрелки", "Arrastra con el ratón, usa la rueda o las flechas para explorar"} },
            { "Empty_Title", new string[] {"{0} oyun faylı əlavə edin", "{0} oyun dosyası ekleyin", "Add a {0} game file", "Добавьте файл игры {0}", "Añade un juego de {0}"} },
            { "Empty_Sub", new string[] {"Kompüterinizdəki ROM, ISO və ya ZIP faylını seçmək üçün bura klikləyin.", "Bilgisayarınızdaki ROM, ISO veya ZIP dosyasını seçmek için tıklayın.", "Click here to browse for a ROM, ISO, or ZIP file on your computer.", "Нажмите здесь, чтобы выбрать файл ROM, ISO или ZIP на компьютере.", "Haz clic aquí para elegir un archivo ROM, ISO o ZIP en tu equipo."} },
            { "Key_Stage", new string[] {"Tam səhnə", "Tam sahne", "Stage view", "Экран игры", "Pantalla"} },
            { "Key_Shot", new string[] {"Şəkil", "Ekran görüntüsü", "Screenshot", "Скриншот", "Captura"} },
            { "Key_Rec", new string[] {"Video yaz", "Video kaydı", "Record video", "Запись видео", "Grabar vídeo"} },
            { "Key_Save", new string[] {"Saxla", "Kaydet", "Save", "Сохр.", "Guardar"} },
            { "Key_Load", new string[] {"Yüklə", "Yükle", "Load", "Загр.", "Cargar"} },
            { "Key_SaveLoad", new string[] {"Saxla / Yüklə", "Kaydet / Yükle", "Save / Load", "Сохр. / Загр.", "Guardar / Cargar"} },
            { "Msg_NoActiveSave", new string[] {"Əvvəlcə oyunu başladın, sonra F5 ilə yadda saxlayın", "Önce oyunu başlatın, ardından F5 ile kaydedin", "Launch a game first, then press F5 to save state", "Сначала запустите игру, затем нажмите F5 для сохранения", "Inicia un juego primero y luego pulsa F5 para guardar"} },
            { "Status_Ready", new string[] {"Avto GPU: {0} ({1} + {2})  •  Başlamaq üçün 'Oyna' basın", "Oto GPU: {0} ({1} + {2})  •  Başlatmak için 'Oyna' basın", "Auto GPU: {0} ({1} + {2})  •  Press 'Play' to launch", "Авто GPU: {0} ({1} + {2})  •  Нажмите «Играть»", "Auto GPU: {0} ({1} + {2})  •  Pulsa 'Jugar' para iniciar"} },
            { "Status_Suspended", new string[] {"{0} fasilədədir  •  Davam etmək üçün 'Oyuna davam et' basın", "{0} duraklatıldı  •  Devam etmek için 'Oyuna devam et' basın", "{0} paused  •  Click 'Resume game' to continue", "{0} на паузе  •  Нажмите «Продолжить»", "{0} en pausa  •  Pulsa 'Continuar' para seguir"} },
            { "Audio_MutedKey", new string[] {"Səssiz (M) ▾", "Sessiz (M) ▾", "Muted (M) ▾", "Без звука (M) ▾", "Silencio (M) ▾"} },
            { "Audio_Muted", new string[] {"Səssiz", "Sessiz", "Muted", "Без звука", "Silencio"} },
            { "Audio_Vol", new string[] {"Səs {0}% ▾", "Ses {0}% ▾", "Audio {0}% ▾", "Звук {0}% ▾", "Audio {0}% ▾"} },
            { "Audio_AutoDev", new string[] {"Avtomatik (Windows Səs Çıxışı)", "Otomatik (Windows Varsayılan)", "Auto (Windows Default)", "Авто (По умолчанию Windows)", "Auto (Predeterminado de Windows)"} },
            { "Audio_MuteToggle", new string[] {"Səsi kəs / Aç (M)", "Sesi kapat / Aç (M)", "Mute / Unmute (M)", "Выкл / Вкл звук (M)", "Silenciar / Activar (M)"} },
            { "Btn_Library", new string[] {"Kitabxana", "Kütüphane", "Library", "Библиотека", "Biblioteca"} },
            { "Btn_ShotF12", new string[] {"Şəkil (F12)", "Görüntü (F12)", "Shot (F12)", "Кадр (F12)", "Captura (F12)"} },
            { "Btn_RecF9", new string[] {"Yaz (F9)", "Kaydet (F9)", "Rec (F9)", "Запись (F9)", "Grabar (F9)"} },
            { "Btn_Folder", new string[] {"Qovluq", "Klasör", "Folder", "Папка", "Carpeta"} },
            { "Btn_Pause", new string[] {"Fasilə", "Duraklat", "Pause", "Пауза", "Pausa"} },
            { "Btn_Resume", new string[] {"Davam", "Devam", "Resume", "Пуск", "Seguir"} },
            { "Btn_Reset", new string[] {"Sıfırla", "Sıfırla", "Reset", "Сброс", "Reiniciar"} },
            { "Btn_Slot", new string[] {"Yaddaş {0}", "Yuva {0}", "Slot {0}", "Слот {0}", "Ranura {0}"} },
            { "Btn_Save", new string[] {"Saxla", "Kaydet", "Save", "Сохр.", "Guardar"} },
            { "Btn_Load", new string[] {"Yüklə", "Yükle", "Load", "Загр.", "Cargar"} },
            { "Btn_Pixel", new string[] {"Piksel", "Piksel", "Pixel", "Пиксели", "Píxel"} },
            { "Btn_Smooth", new string[] {"Hamar", "Yumuşak", "Smooth", "Сглаж.", "Suave"} },
            { "Btn_FsrOff", new string[] {"{0}: Bağlı", "{0}: Kapalı", "{0}: Off", "{0}: Выкл", "{0}: No"} },
            { "Btn_FsrOn", new string[] {"{0} Ultra", "{0} Ultra", "{0} Ultra", "{0} Ультра", "{0} Ultra"} },
            { "Btn_FgOff", new string[] {"{0}: 1x", "{0}: 1x", "{0}: 1x", "{0}: 1x", "{0}: 1x"} },
            { "Btn_FgOn", new string[] {"{0}: 2x (120Hz)", "{0}: 2x (120Hz)", "{0}: 2x (120Hz)", "{0}: 2x (120Гц)", "{0}: 2x (120Hz)"} },
            { "Btn_Ps3Engine", new string[] {"PS2 / PS3 ▾", "PS2 / PS3 ▾", "PS2 / PS3 ▾", "PS2 / PS3 ▾", "PS2 / PS3 ▾"} },
            { "Menu_Ps2Engine", new string[] {"PlayStation 2 — PCSX2 v2.8.2 (Vulkan)", "PlayStation 2 — PCSX2 v2.8.2 (Vulkan)", "PlayStation 2 — PCSX2 v2.8.2 (Vulkan)", "PlayStation 2 — PCSX2 v2.8.2 (Vulkan)", "PlayStation 2 — PCSX2 v2.8.2 (Vulkan)"} },
            { "Menu_Ps3Engine", new string[] {"PlayStation 3 — RPCS3 v0.0.43 (Vulkan)", "PlayStation 3 — RPCS3 v0.0.43 (Vulkan)", "PlayStation 3 — RPCS3 v0.0.43 (Vulkan)", "PlayStation 3 — RPCS3 v0.0.43 (Vulkan)", "PlayStation 3 — RPCS3 v0.0.43 (Vulkan)"} },
            { "Menu_Ps2Bios", new string[] {"PS2 BIOS Faylı Əlavə Et (.bin)...", "PS2 BIOS Dosyası Ekle (.bin)...", "Import PS2 BIOS File (.bin)...", "Добавить BIOS PS2 (.bin)...", "Importar BIOS de PS2 (.bin)..."} },
            { "Msg_Ps2BiosOk", new string[] {"PS2 BIOS uğurla quraşdırıldı: {0}", "PS2 BIOS başarıyla kuruldu: {0}", "PS2 BIOS installed: {0}", "BIOS PS2 установлен: {0}", "BIOS de PS2 instalada: {0}"} },
            { "Msg_Ps2NeedBios", new string[] {
                "PS2 disk oyunlarını (.iso/.chd) açmaq üçün 1 dəfə PS2 BIOS faylını (məs: scph39001.bin / scph10000.bin) seçin.\n\nİndi BIOS faylını seçmək istəyirsiniz? ('Xeyr' seçsəniz PCSX2 pəncərəsi açılacaq)",
                "PS2 disk oyunlarını (.iso/.chd) açmak için 1 kez PS2 BIOS dosyasını (örn: scph39001.bin) seçin.\n\nŞimdi BIOS dosyasını seçmek ister misiniz?",
                "To boot commercial PS2 disc images (.iso/.chd), select a PS2 BIOS file (e.g. scph39001.bin) once.\n\nWould you like to browse for a PS2 BIOS file now?",
                "Для запуска образов PS2 (.iso/.chd) выберите файл BIOS PS2 (например scph39001.bin) один раз.\n\nВыбрать файл BIOS сейчас?",
                "Para iniciar imágenes de PS2 (.iso/.chd), selecciona un archivo BIOS de PS2 (ej. scph39001.bin) una vez.\n\n¿Deseas buscar el archivo BIOS ahora?"} },
            { "Msg_FsrOn", new string[] {"Avto-GPU: {0} aktivdir ({1})", "Oto-GPU: {0} aktif ({1})", "Auto-GPU: {0} enabled ({1})", "Авто-GPU: {0} включён ({1})", "Auto-GPU: {0} activado ({1})"} },
            { "Msg_FsrOff", new string[] {"{0} söndürüldü (Standart görüntü)", "{0} kapatıldı", "{0} disabled", "{0} выключен", "{0} desactivado"} },
            { "Msg_FgOn", new string[] {"{0} 2x aktivdir ({1} kadr artırma: 60 -> 120 FPS)", "{0} 2x aktif ({1} kare üretimi: 60 -> 120 FPS)", "{0} 2x enabled ({1} frame generation: 60 -> 120 FPS)", "{0} 2x включён ({1}: 60 -> 120 FPS)", "{0} 2x activado ({1}: 60 -> 120 FPS)"} },
            { "Msg_FgOff", new string[] {"{0} söndürüldü (Orijinal FPS)", "{0} kapatıldı", "{0} disabled", "{0} выключен", "{0} desactivado"} },
            { "Btn_CrtOn", new string[] {"CRT Açıq", "CRT Açık", "CRT On", "CRT Вкл", "CRT Sí"} },
            { "Msg_StageHint", new string[] {"Menyuya qayıtmaq üçün Tab və ya Esc basın  •  Səsi kəs: M", "Menüye dönmek için Tab veya Esc basın  •  Sesi kapat: M", "Press Tab or Esc for Library  •  Mute audio: M", "Tab или Esc — вернуться в меню  •  Звук: M", "Pulsa Tab o Esc para Biblioteca  •  Silenciar: M"} },
            { "Msg_Reset", new string[] {"Oyun yenidən başladıldı", "Oyun yeniden başlatıldı", "Game hardware reset", "Игра перезапущена", "Juego reiniciado"} },
            { "Msg_Paused", new string[] {"Fasilə verildi", "Duraklatıldı", "Emulation paused", "Пауза", "En pausa"} },
            { "Msg_Resumed", new string[] {"Davam edir", "Devam ediyor", "Resumed", "Продолжение", "Reanudado"} },
            { "Msg_Speed", new string[] {"Sürət: {0}x", "Hız: {0}x", "Speed: {0}x", "Скорость: {0}x", "Velocidad: {0}x"} },
            { "Msg_SlotSel", new string[] {"Seçilmiş yuva: Yaddaş {0}", "Seçili yuva: Yuva {0}", "Active slot: Slot {0}", "Выбран слот {0}", "Ranura activa: {0}"} },
            { "Msg_Saved", new string[] {"Yaddaş {0} saxlanıldı ({1})", "Yuva {0} kaydedildi ({1})", "Slot {0} saved ({1})", "Слот {0} сохранён ({1})", "Ranura {0} guardada ({1})"} },
            { "Msg_Loaded", new string[] {"Yaddaş {0} yükləndi", "Yuva {0} yüklendi", "Slot {0} loaded", "Слот {0} загружен", "Ranura {0} cargada"} },
            { "Msg_SlotEmpty", new string[] {"Yaddaş {0} boşdur (Əvvəlcə F5 basın)", "Yuva {0} boş (Önce F5'e basın)", "Slot {0} is empty (Press F5 first)", "Слот {0} пуст (Нажмите F5)", "Ranura {0} vacía (Pulsa F5 primero)"} },
            { "Msg_ShotSaved", new string[] {"Şəkil saxlanıldı: {0}", "Ekran görüntüsü kaydedildi: {0}", "Screenshot saved: {0}", "Скриншот сохранён: {0}", "Captura guardada: {0}"} },
            { "Msg_RecStart", new string[] {"Video + 48kHz Səs yazılışı başladı (Dayandırmaq üçün F9)", "Video + 48kHz Ses kaydı başladı (Durdurmak için F9)", "Video + 48kHz Audio recording started (Press F9 to stop)", "Запись видео и звука 48 кГц началась (F9 — стоп)", "Grabación de vídeo + 48kHz iniciada (F9 para detener)"} },
            { "Msg_RecSaved", new string[] {"Video saxlanıldı: {0}", "Video kaydedildi: {0}", "Video saved: {0}", "Видео сохранено: {0}", "Vídeo guardado: {0}"} },
            { "Dlg_OpenRom", new string[] {"Oyun faylını seçin", "Oyun dosyasını seçin", "Select Console ROM / ISO / ZIP", "Выберите файл игры", "Seleccionar ROM / ISO / ZIP"} },
            { "Dlg_Captures", new string[] {"Çəkilmiş Şəkillər və Videolar", "Ekran Görüntüleri ve Videolar", "Captured Screenshots & Videos", "Скриншоты и видеозаписи", "Capturas y Vídeos"} },
            { "Tab_Favs", new string[] {"★ Sevimlilər", "★ Favoriler", "★ Favorites", "★ Избранное", "★ Favoritos"} },
            { "Btn_ScanFolder", new string[] {"Qovluq skan et", "Klasör tara", "Scan Folder", "Сканировать", "Escanear"} },
            { "Search_Hint", new string[] {"Oyun axtar...", "Oyun ara...", "Search games...", "Поиск игр...", "Buscar juegos..."} },
            { "Btn_FavAdd", new string[] {"Sevimlilərə at", "Favoriye ekle", "Favorite", "В избранное", "Favorito"} },
            { "Btn_FavOn", new string[] {"Sevimli ★", "Favori ★", "Favorited ★", "В избранном ★", "Favorito ★"} },
            { "Btn_ThemeDark", new string[] {"Gecə", "Karanlık", "Dark", "Тёмная", "Oscuro"} },
            { "Btn_ThemeLight", new string[] {"Gündüz", "Aydınlık", "Light", "Светлая", "Claro"} },
            { "Btn_Controls", new string[] {"Düymələr", "Kontroller", "Controls", "Кнопки", "Controles"} },
            { "Btn_Rewind", new string[] {"Geri sar (Backspace)", "Geri sar (Backspace)", "Rewind (Backspace)", "Перемотка (Backspace)", "Rebobinar (Backspace)"} },
            { "Btn_Cheats", new string[] {"Kodlar", "Hileler", "Cheats", "Читы", "Trucos"} },
            { "Menu_Title", new string[] {"Oyun menyusu", "Oyun menüsü", "Game menu", "Меню игры", "Menú del juego"} },
            { "Menu_Resume", new string[] {"Davam et", "Devam et", "Resume", "Продолжить", "Continuar"} },
            { "Menu_Cloud", new string[] {"Bulud sinxronizasiyası", "Bulut senkronizasyonu", "Cloud save sync", "Синхронизация сохранений", "Sincronización en la nube"} },
            { "Menu_CloudPick", new string[] {"Bulud qovluğunu seç", "Bulut klasörünü seç", "Choose sync folder", "Выбрать папку синхронизации", "Elegir carpeta de sincronización"} },
            { "Menu_Exit", new string[] {"Kitabxanaya qayıt", "Kitaplığa dön", "Back to library", "В библиотеку", "Volver a la biblioteca"} },
            { "Msg_CloudDone", new string[] {"Sinxron: {0} göndərildi, {1} alındı", "Senkron: {0} gönderildi, {1} alındı", "Synced: {0} sent, {1} received", "Синхр.: отправлено {0}, получено {1}", "Sincronizado: {0} enviados, {1} recibidos"} },
            { "Msg_CloudNone", new string[] {"Əvvəlcə bulud qovluğunu seçin", "Önce bulut klasörünü seçin", "Choose a sync folder first", "Сначала выберите папку", "Elige una carpeta de sincronización primero"} },
            { "Menu_RA", new string[] {"Trofeylər (RetroAchievements)", "Başarımlar (RetroAchievements)", "Trophies (RetroAchievements)", "Трофеи (RetroAchievements)", "Trofeos (RetroAchievements)"} },
            { "Menu_Translate", new string[] {"Ekranı Tərcümə Et (F2)", "Ekranı Çevir (F2)", "Translate Screen (F2)", "Перевести экран (F2)", "Traducir pantalla (F2)"} },
            { "Menu_RunAhead", new string[] {"Run-Ahead (0 Gecikmə)", "Run-Ahead (0 Gecikme)", "Run-Ahead (Zero Lag)", "Run-Ahead (0 задержки)", "Run-Ahead (0 Latencia)"} },
            { "Msg_Translating", new string[] {"Ekran oxunur və tərcümə olunur...", "Ekran okunuyor ve çevriliyor...", "Reading & translating screen...", "Чтение и перевод экрана...", "Leyendo y traduciendo pantalla..."} },
            { "Btn_Remove", new string[] {"Sil", "Kaldır", "Remove", "Удалить", "Quitar"} },
            { "Msg_RemoveAsk", new string[] {"'{0}' oyunu kitabxanadan çıxarılsın?\n(Kompüterdəki orijinal fayl silinməyəcək)", "'{0}' oyunu kütüphaneden kaldırılsın mı?\n(Bilgisayardaki dosya silinmez)", "Remove '{0}' from library?\n(The original file on disk will not be deleted)", "Удалить '{0}' из библиотеки?\n(Исходный файл на диске не будет удалён)", "¿Quitar '{0}' de la biblioteca?\n(El archivo original no se eliminará)"} },
            { "Msg_Removed", new string[] {"Kitabxanadan çıxarıldı: {0}", "Kütüphaneden kaldırıldı: {0}", "Removed from library: {0}", "Удалено из библиотеки: {0}", "Quitado de la biblioteca: {0}"} },
            { "Btn_Store", new string[] {"Mağaza", "Mağaza", "Store", "Магазин", "Tienda"} },
            { "Store_Title", new string[] {"RenlaFen Mağaza (Pulsuz Homebrew & Şəxsi Kataloq)", "RenlaFen Mağaza (Ücretsiz Homebrew & Kişisel Katalog)", "RenlaFen Store (Free Homebrew & Personal Feeds)", "Магазин RenlaFen (Бесплатные Homebrew и свои каталоги)", "RenlaFen Store (Homebrew Gratis y Catálogos Propios)"} },
            { "Btn_Download", new string[] {"Endir", "İndir", "Download", "Скачать", "Descargar"} },
            { "Btn_AddFeed", new string[] {"+ Kataloq URL", "+ Katalog URL", "+ Feed URL", "+ Ссылка каталога", "+ URL Catálogo"} },
            { "Msg_Rewinding", new string[] {"Geri sarılır...", "Geri sarılıyor...", "Rewinding...", "Перемотка назад...", "Rebobinando..."} },
            { "Msg_NoRewind", new string[] {"Geri sarmaq üçün hələ kadr yığılmayıb", "Geri sarmak için henüz kare yok", "Not enough history to rewind yet", "Недостаточно кадров для перемотки", "Aún no hay suficientes fotogramas para rebobinar"} },
            { "Msg_ScanDone", new string[] {"Skan tamamlandı: +{0} yeni oyun tapıldı", "Tarama bitti: +{0} yeni oyun bulundu", "Scan complete: +{0} new games added", "Сканирование завершено: +{0} игр", "Escaneo completo: +{0} juegos nuevos"} },
            { "Msg_BoxartFound", new string[] {"Qutu şəkli yükləndi: {0}", "Kapak indirildi: {0}", "Boxart downloaded: {0}", "Обложка загружена: {0}", "Carátula descargada: {0}"} },
            { "Lbl_NeverPlayed", new string[] {"Yeni", "Yeni", "New", "Новая", "Nuevo"} },
            { "Dlg_PickFolder", new string[] {"Oyunlar olan qovluğu seçin", "Oyunların bulunduğu klasörü seçin", "Select your Games / ROMs folder", "Выберите папку с играми", "Selecciona tu carpeta de Juegos / ROMs"} },
            { "Dlg_CheatsTitle", new string[] {"Oyun Kodları (Cheats)", "Oyun Hileleri (Cheats)", "Game Cheats Manager", "Менеджер чит-кодов", "Gestor de Trucos (Cheats)"} },
            { "Dlg_CtrlTitle", new string[] {"Klaviatura & Pult İdarəetməsi (1P / 2P)", "Klavye ve Kontrolcü Ayarları (1P / 2P)", "Keyboard & Gamepad Mapping (1P / 2P)", "Управление клавиатура / геймпад", "Mapeo de Teclado y Mando (1P / 2P)"} },
            { "Msg_CheatsApplied", new string[] {"Kodlar tətbiq olundu ({0} aktiv)", "Hileler uygulandı ({0} aktif)", "Cheats applied ({0} active)", "Читы применены ({0} актив.)", "Trucos aplicados ({0} activos)"} },
            { "Msg_PressKey", new string[] {"Yeni klaviatura düyməsini basın...", "Yeni tuşa basın...", "Press any key to bind...", "Нажмите новую клавишу...", "Pulsa una tecla para asignar..."} }
        };

        /// <summary>
        /// Returns the active language's text for a key. When the key is absent, or the row has no
        /// column at Current's index, the key itself comes back. A missing translation therefore
        /// shows up on screen as its key name rather than throwing; for example T("Btn_Nope")
        /// returns "Btn_Nope".
        /// </summary>
        public static string T(string key)
        {
            string[] arr;
            // TryGetValue avoids the KeyNotFoundException that the dictionary indexer would throw
            // on an unknown key.
            if (Table.TryGetValue(key, out arr))
            {
                // The enum value doubles as the column number. When it is 2, this picks the third
                // column, the English one, giving "Play" for Btn_Play.
                int idx = (int)Current;
                // Keeps an index outside the row, including a negative cast value, from reading
                // past the array; such values fall through to returning the key.
                if (idx >= 0 && idx < arr.Length) return arr[idx];
            }
            return key;
        }

        /// <summary>
        /// Looks up the key through T and substitutes args with string.Format, which formats
        /// numbers with the current thread culture. F("Btn_Slot", 3) yields "Slot 3" from the
        /// English column. If args has fewer items than a placeholder in the chosen string
        /// references, string.Format throws FormatException. An unknown key is returned unchanged,
        /// since no key contains braces.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }

        /// <summary>
        /// Converts Current to the two-letter code that SaveLanguage writes and LoadSavedLanguage
        /// parses, so each of the five languages round-trips through the config file. Any value not
        /// matched by the four checks, Azerbaijani included, yields "AZ".
        /// </summary>
        public static string ShortCode()
        {
            if (Current == AppLang.TR) return "TR";
            if (Current == AppLang.EN) return "EN";
            if (Current == AppLang.RU) return "RU";
            if (Current == AppLang.ES) return "ES";
            return "AZ";
        }

        /// <summary>
        /// Gives a fixed numeric language id for Current straight from the branches, with no lookup
        /// table. Azerbaijani and English both reach the final return and get 0, since only
        /// Spanish, Russian and Turkish have their own cases.
        /// </summary>
        public static int GetRetroLanguageId()
        {
            if (Current == AppLang.ES) return 3; // Spanish
            if (Current == AppLang.RU) return 9; // Russian
            if (Current == AppLang.TR) return 18; // Turkish
            return 0; // English
        }

        /// <summary>
        /// Sets Current at startup from a saved choice or, failing that, from the operating system.
        /// The saved file wins whenever it exists, even if it holds an unrecognised code. Every
        /// failure, such as an unreadable file or a null baseDir, is swallowed by the empty catch.
        /// Because each branch assigns Current only after its reads succeed, Current then keeps
        /// whatever value it already had.
        /// </summary>
        public static void LoadSavedLanguage(string baseDir)
        {
            try
            {
                // Same path that SaveLanguage writes: baseDir, then the saves folder, then
                // language.cfg.
                string cfg = Path.Combine(baseDir, "saves", "language.cfg");
                // File.Exists returns false rather than throwing for a missing or inaccessible
                // path, so either case leads to the culture branch.
                if (File.Exists(cfg))
                {
                    // Trimming means a trailing newline or spaces do not break the match, and
                    // uppercasing lets "tr" or "Tr" match the uppercase codes ShortCode writes.
                    string c = File.ReadAllText(cfg).Trim().ToUpperInvariant();
                    // An unrecognised saved code selects Azerbaijani here, unlike the culture
                    // branch below, whose fallback is English.
                    if (c == "TR") Current = AppLang.TR;
                    else if (c == "EN") Current = AppLang.EN;
                    else if (c == "RU") Current = AppLang.RU;
                    else if (c == "ES") Current = AppLang.ES;
                    else Current = AppLang.AZ;
                }
                else
                {
                    // With no saved file, the UI culture's two-letter ISO name decides; for
                    // example, a Turkish UI culture gives "tr" and so Turkish.
                    string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                    // Any other language, such as German "de", falls through to English. This
                    // branch never persists its result, so the culture is consulted again on every
                    // start until SaveLanguage writes a file.
                    if (sys == "az") Current = AppLang.AZ;
                    else if (sys == "tr") Current = AppLang.TR;
                    else if (sys == "ru") Current = AppLang.RU;
                    else if (sys == "es") Current = AppLang.ES;
                    else Current = AppLang.EN;
                }
            }
            catch { }
        }

        /// <summary>
        /// Switches the active language and persists it as a two-letter code for LoadSavedLanguage
        /// to read on the next start.
        /// </summary>
        public static void SaveLanguage(string baseDir, AppLang lang)
        {
            // Assigned before the write so the switch takes effect for this session even if saving
            // fails, and so ShortCode below encodes the new language rather than the old one.
            Current = lang;
            // File errors are swallowed; the choice then lasts only until the application
            // restarts.
            try
            {
                string dir = Path.Combine(baseDir, "saves");
                // CreateDirectory does nothing when the folder already exists, and on first use it
                // gives WriteAllText a folder to write into.
                Directory.CreateDirectory(dir);
                // WriteAllText replaces any previous content, so the file holds just the single
                // code, with no newline.
                File.WriteAllText(Path.Combine(dir, "language.cfg"), ShortCode());
            }
            catch { }
        }

        /// <summary>
        /// Inline alternative to Table for text that has no key: the caller passes all five
        /// versions and gets the active one. The parameter order is Azerbaijani, English, Turkish,
        /// Russian, Spanish, which differs from Table's column order, so strings moved between the
        /// two must be reordered. Any Current value not matched by the four checks returns the
        /// Azerbaijani argument.
        /// </summary>
        public static string L(string az, string en, string tr, string ru, string es)
        {
            if (Current == AppLang.EN) return en;
            if (Current == AppLang.TR) return tr;
            if (Current == AppLang.RU) return ru;
            if (Current == AppLang.ES) return es;
            return az;
        }

        /// <summary>
        /// Fills Title, Genre and Description on a game entry from a raw name, in the active
        /// language. The lowercased name is tested against a fixed list of substrings in order, and
        /// the first match wins. Known games get the same title in every language, while genre and
        /// description come from five-element arrays indexed by Current. Names matching none of the
        /// substrings get a title derived from raw and text built from the entry's ConsoleFullName.
        /// raw must be non-null, since ToLowerInvariant is called on it directly.
        /// </summary>
        public static void LocalizeGameMetadata(GameEntry g, string raw)
        {
            // Lowercasing makes the matches case-insensitive: "Celeste2.gba" becomes
            // "celeste2.gba" and hits the first branch. Only the tests use r; the fallback title
            // below is built from the original raw and keeps its case.
            string r = raw.ToLowerInvariant();
            // Used unchecked as an index into every five-element array below, so Current's integer
            // value must lie between 0 and 4, or those lookups throw IndexOutOfRangeException.
            int i = (int)Current;

            // Checked before the plain "celeste" test because any name containing "celeste2" also
            // contains "celeste"; swapping the two would give Celeste 2 files the Celeste Classic
            // text.
            if (r.Contains("celeste2"))
            {
                g.Title = "Celeste 2: Lani's Trek";
                g.Genre = new string[] { "Platformer / Macəra", "Platform / Macera", "Platformer / Adventure", "Платформер / Приключение", "Plataformas / Aventura" }[i];
                g.Description = new string[] {
                    "Zəngin 32-bit musiqi müşayiəti və kəndir mexanikası ilə dağ zirvələrini fəth etdiyin Game Boy Advance platformeri.",
                    "Zengin 32-bit müzikler ve kanca mekaniği ile dağ zirvelerini fethettiğin Game Boy Advance platform oyunu.",
                    "Grappling-hook mountain platformer with a full 32-bit chiptune soundtrack on Game Boy Advance.",
                    "Динамичный платформер с крюком-кошкой и полноценным 32-битным саундтреком для GBA.",
                    "Plataformas de montaña con gancho y banda sonora chiptune de 32 bits en Game Boy Advance."
                }[i];
            }
            else if (r.Contains("celeste"))
            {
                // Reached by any name containing "celeste" but not "celeste2", such as
                // "celeste-classic".
                g.Title = "Celeste Classic";
                g.Genre = new string[] { "Platformer", "Platform", "Precision Platformer", "Платформер", "Plataformas" }[i];
                g.Description = new string[] {
                    "Məşhur Celeste oyununun tam saundtrekli, 60 FPS sürətli 32-bit Game Boy Advance buraxılışı.",
                    "Ünlü Celeste oyununun tam müzikli, 60 FPS akıcı 32-bit Game Boy Advance sürümü.",
                    "Faithful 60 FPS Game Boy Advance edition of Celeste Classic with full original chiptune music and SFX.",
                    "Знаменитый платформер Celeste Classic в 60 FPS с полным оригинальным саундтреком для GBA.",
                    "Edición fiel de Celeste Classic a 60 FPS en Game Boy Advance con música original."
                }[i];
            }
            else if (r.Contains("nova"))
            {
                // A plain substring test, so "nova" anywhere in the name matches; for example,
                // "casanova_demo" gets Nova the Squirrel's text.
                g.Title = "Nova the Squirrel";
                g.Genre = new string[] { "Macəra / Platformer", "Macera / Platform", "Action Platformer", "Приключение / Платформер", "Acción / Plataformas" }[i];
                g.Description = new string[] {
                    "Zəngin 8-bit FamiTracker musiqiləri və xüsusi güclərlə dolu tam ölçülü Nintendo NES platformeri.",
                    "Zengin 8-bit FamiTracker müzikleri ve özel güçlerle dolu tam kapsamlı Nintendo NES platform oyunu.",
                    "Full-length Nintendo NES action platformer featuring copy abilities and an energetic FamiTracker soundtrack.",
                    "Полномасштабный платформер для Nintendo NES со способностями и ярким 8-битным саундтреком.",
                    "Plataformas completo de Nintendo NES con habilidades especiales y música FamiTracker de 8 bits."
                }[i];
            }
            else if (r.Contains("blind-jump"))
            {
                // The hyphen is part of the pattern: "blind-jump" matches, while "blind_jump"
                // falls through to the generic branch and is titled "blind jump".
                g.Title = "Blind Jump";
                g.Genre = new string[] { "Ekşn / Macəra", "Aksiyon / Macera", "Action / Roguelike", "Экшен / Рогалик", "Acción / Roguelike" }[i];
                g.Description = new string[] {
                    "Yadplanetli planetlərdə sürətli döyüş, silah təkmilləşdirmələri və prosedural səviyyələr üzərində qurulmuş 32-bit Game Boy Advance oyunu.",
                    "Yabancı gezegenlerde hızlı çatışma, silah geliştirmeleri ve prosedürel bölümler üzerine kurulu 32-bit Game Boy Advance oyunu.",
                    "Fast-paced sci-fi action roguelike featuring weapon upgrades and procedural alien worlds on 32-bit Game Boy Advance hardware.",
                    "Динамичный научно-фантастический экшен-рогалик с улучшением оружия и процедурными мирами для 32-битной Game Boy Advance.",
                    "Roguelike de acción espacial con mejoras de armas y mundos procedurales para Game Boy Advance."
                }[i];
            }
            else if (r.Contains("gematrix"))
            {
                g.Title = "Gematrix";
                g.Genre = new string[] { "Məntiq / Arkada", "Bulmaca / Arcade", "Puzzle / Arcade", "Головоломка / Аркада", "Puzle / Arcade" }[i];
                g.Description = new string[] {
                    "GBAJam 2024 müsabiqəsi üçün hazırlanmış sürətli kombo mexanikalı kristal tapmaca oyunu.",
                    "GBAJam 2024 yarışması için geliştirilmiş hızlı kombo mekanikli kristal eşleştirme oyunu.",
                    "High-speed combo gem-matching puzzle game created for the GBAJam 2024 competition.",
                    "Скоростная аркадная головоломка с кристаллами и комбо-механикой, созданная для GBAJam 2024.",
                    "Juego de puzle y combos rápidos con gemas creado para GBAJam 2024."
                }[i];
            }
            else if (r.Contains("trogba"))
            {
                // Matches the substring "trogba", not "trogdor", so a file named only "trogdor"
                // reaches the generic branch and keeps the title "trogdor".
                g.Title = "Trogdor";
                g.Genre = new string[] { "Klassik Arkada", "Klasik Arcade", "Classic Arcade", "Классическая аркада", "Arcade Clásico" }[i];
                g.Description = new string[] {
                    "Əfsanəvi əjdaha Trogdor ilə cəngavərlərdən yayınaraq xal topladığın Game Boy Advance versiyası.",
                    "Efsanevi ejderha Trogdor ile şövalyelerden kaçarak puan topladığın Game Boy Advance uyarlaması.",
                    "Control Trogdor the Burninator, dodge knights, and scorch the countryside in this faithful GBA remake.",
                    "Управляйте драконом Трогдором, уклоняйтесь от рыцарей и набирайте очки в ремейке для GBA.",
                    "Controla al dragón Trogdor, esquiva caballeros y suma puntos en esta edición para GBA."
                }[i];
            }
            else if (r.Contains("diamond-hands"))
            {
                // Needs the hyphenated form; "diamond_hands" and "diamondhands" do not match here.
                g.Title = "Diamond Hands";
                g.Genre = new string[] { "Platformer", "Platform", "Platformer", "Платформер", "Plataformas" }[i];
                g.Description = new string[] {
                    "Kəskin piksel qrafikalı və klassik tullanma mexanikalı 32-bit platformer oyunu.",
                    "Keskin piksel grafikli ve klasik zıplama mekanikli 32-bit platform macera oyunu.",
                    "Crisp 32-bit pixel-art action platformer featuring responsive jump-and-shoot gameplay.",
                    "Яркий 32-битный пиксельный платформер с классической механикой прыжков и стрельбы.",
                    "Juego de plataformas pixel-art de 32 bits con acción y saltos precisos."
                }[i];
            }
            else if (r.Contains("dino-gba"))
            {
                // A name such as "dino.gba" lacks the hyphenated substring "dino-gba" and falls
                // through to the generic branch.
                g.Title = "Dino Island";
                g.Genre = new string[] { "Platformer", "Platform", "Platformer", "Платформер", "Plataformas" }[i];
                g.Description = new string[] {
                    "Butano mühərriki üzərində hazırlanmış tropik ada və dinozavr macərası.",
                    "Butano motoru üzerinde geliştirilmiş tropik ada ve dinozor macerası.",
                    "Tropical island dinosaur adventure powered by the modern GBA Butano engine.",
                    "Тропическое приключение на острове динозавров на базе движка Butano для GBA.",
                    "Aventura tropical de dinosaurios creada con el motor Butano para GBA."
                }[i];
            }
            else if (r.Contains("crowfield"))
            {
                g.Title = "Crowfield";
                g.Genre = new string[] { "Kəşfiyyat / Hekayə", "Keşif / Hikaye", "Exploration / Mystery", "Исследование / Сюжет", "Exploración / Misterio" }[i];
                g.Description = new string[] {
                    "Qəsəbədəki sirləri və ipuclarını araşdırdığın atmosferik macəra oyunu.",
                    "Kasabadaki sırları ve ipuçlarını araştırdığın atmosferik macera oyunu.",
                    "Atmospheric mystery adventure where you explore town clues and uncover hidden secrets.",
                    "Атмосферное приключение с исследованием тайн и поиском улик.",
                    "Aventura atmosférica de misterio donde investigas pistas y secretos ocultos."
                }[i];
            }
            else if (r.Contains("snekgba"))
            {
                // Matches "snekgba" as one unbroken run, so "snek_gba" falls through.
                g.Title = "Super Snek";
                g.Genre = new string[] { "Arkada", "Arcade", "Arcade", "Аркада", "Arcade" }[i];
                g.Description = new string[] {
                    "Yüksək kadr sürətli klassik refleks və çeviklik oyunu.",
                    "Yüksek kare hızlı klasik refleks ve çeviklik oyunu.",
                    "60 FPS reflex arcade classic built on the Game Boy Advance hardware.",
                    "Классическая аркада на реакцию и ловкость при 60 кадрах в секунду.",
                    "Clásico arcade de reflejos a 60 FPS para Game Boy Advance."
                }[i];
            }
            else if (r.Contains("gba_pong"))
            {
                // Needs the underscore form. "gba_pong" and "15_puzzle" are the only patterns
                // containing an underscore, so hyphenated spellings of these two names miss.
                g.Title = "Court Tennis";
                g.Genre = new string[] { "İdman", "Spor", "Sports", "Спорт", "Deportes" }[i];
                g.Description = new string[] {
                    "Rəqibə qarşı sürətli meydança dueli.",
                    "Rakibe karşı hızlı kort düellosu.",
                    "Fast head-to-head court paddle duel for Game Boy Advance.",
                    "Быстрая спортивная дуэль на корте для Game Boy Advance.",
                    "Rápido duelo de tenis arcade para Game Boy Advance."
                }[i];
            }
            else if (r.Contains("roborun"))
            {
                g.Title = "RoboRun";
                g.Genre = new string[] { "8-bit Platformer", "8-bit Platform", "8-bit Platformer", "8-битный платформер", "Plataformas 8-bit" }[i];
                g.Description = new string[] {
                    "Nintendo NES prosessoru üçün yazılmış dinamik robot platformeri.",
                    "Nintendo NES işlemcisi için yazılmış dinamik robot platform oyunu.",
                    "Dynamic 8-bit robot platformer running natively on the NES 6502 processor.",
                    "Динамичный 8-битный платформер про робота для процессора Nintendo NES.",
                    "Plataformas dinámico de 8 bits ejecutado de forma nativa en Nintendo NES."
                }[i];
            }
            else if (r.Contains("nes-runner"))
            {
                // Tested after every earlier pattern, so a name containing both "nova" and
                // "nes-runner" takes the Nova branch; the order of the checks settles all such
                // overlaps.
                g.Title = "Hyper Runner";
                g.Genre = new string[] { "Qaçış Arkadası", "Koşu Arcade", "Endless Runner", "Аркадный раннер", "Runner Arcade" }[i];
                g.Description = new string[] {
                    "Maneələrdən tullanaraq rekord topladığın sürətli 8-bit Nintendo oyunu.",
                    "Engellerden atlayarak rekor kırdığın hızlı 8-bit Nintendo oyunu.",
                    "Jump over obstacles and chase high scores in this fast 8-bit NES endless runner.",
                    "Прыгайте через препятствия и ставьте рекорды в быстром 8-битном раннере для NES.",
                    "Salta obstáculos y bate récords en este veloz runner de 8 bits para NES."
                }[i];
            }
            else if (r.Contains("15_puzzle"))
            {
                // Last known pattern: "15_puzzle_nes" matches, but "15-puzzle" does not and
                // becomes the generic title "15 puzzle".
                g.Title = "15-Puzzle";
                g.Genre = new string[] { "Məntiq", "Bulmaca", "Puzzle", "Головоломка", "Puzle" }[i];
                g.Description = new string[] {
                    "8-bit Nintendo musiqisi müşayiəti ilə klassik rəqəm düzülüşü oyunu.",
                    "8-bit Nintendo müziği eşliğinde klasik sayı dizme bulmacası.",
                    "Classic sliding tile puzzle accompanied by an authentic 8-bit NES chiptune soundtrack.",
                    "Классическая головоломка «Пятнашки» под оригинальную 8-битную музыку NES.",
                    "Clásico puzle deslizante con banda sonora chiptune de 8 bits para NES."
                }[i];
            }
            else
            {
                // Underscores and hyphens in the original raw name become spaces, with case and
                // all other characters kept, so "Super_Cool-Game" is shown as "Super Cool Game".
                g.Title = raw.Replace("_", " ").Replace("-", " ");
                // Without known metadata, the genre slot shows the console's full name, the same
                // text in every language.
                g.Genre = g.ConsoleFullName;
                // Wraps ConsoleFullName, which must already be set on the entry, in a per-language
                // sentence. Azerbaijani and Turkish put the name first, while English, Russian and
                // Spanish put it last.
                g.Description = new string[] {
                    g.ConsoleFullName + " üçün orijinal konsol oyun faylı.",
                    g.ConsoleFullName + " için orijinal konsol oyun dosyası.",
                    "Original console ROM/ISO image for " + g.ConsoleFullName + ".",
                    "Оригинальный образ игры для консоли " + g.ConsoleFullName + ".",
                    "Imagen original ROM/ISO de consola para " + g.ConsoleFullName + "."
                }[i];
            }
        }
    }
}

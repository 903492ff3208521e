/*
 * Serves the shell's visible strings in the language of a given culture, out of one static table
 * shared by every instance. For maps the culture's two-letter ISO code to French, Arabic or
 * English and keeps a culture for formatting. The indexer reads that language's column of a row,
 * and Format fills the row's placeholders using the stored culture. The language and culture are
 * fixed when For builds the instance and are never changed after that. Rows built with the English
 * helper hold one text in all three columns, so every language shows those rows in English.
 */
namespace VelraNor.Desktop.Core;

using System.Collections.Generic;
using System.Globalization;

/// <summary>The shell's own visible strings.</summary>
public sealed class ShellText
{
    /// <summary>
    /// What this product is called in the Windows install folder, Programs and Features, the
    /// start menu and the taskbar. It is not translated: an install found under one language's
    /// name must be found under every language's, and the uninstaller keys are named after it
    /// too.
    /// </summary>
    public const string ProductName = "BeldeTo";

    /// <summary>
    /// Chosen once by For and then fixed. The indexer casts it to int to pick the column of a row,
    /// so English, French and Arabic must cast to 0, 1 and 2 to match the column order of the
    /// table. If the values were reordered or renumbered, every lookup would return another
    /// language's text, or would throw IndexOutOfRangeException for a value of 3 or more.
    /// </summary>
    public ShellLanguage Language { get; }
    /// <summary>
    /// Used only by Format to format numbers, dates and other values placed into a string. It is
    /// the culture passed to For, even when that culture's language falls back to English text. The
    /// one exception is a culture with an empty Name, which For replaces with en-US. A de-DE
    /// culture therefore gets English words, but a value such as 12.5 formats as "12,5".
    /// </summary>
    public CultureInfo Culture { get; }
    /// <summary>
    /// True only when For picked Arabic, which happens only for a culture whose two-letter code is
    /// "ar". French and every English fallback lay out left to right. The flag follows the chosen
    /// language, not the culture, so it tells the window which way to lay out the text this
    /// instance returns.
    /// </summary>
    public bool RightToLeft => Language == ShellLanguage.Arabic;

    /// <summary>
    /// Matches only on the two-letter language code, so the region is ignored: fr-CA and fr-FR both
    /// give French, and ar-MA gives Arabic. Any other code falls back to English but keeps the
    /// caller's culture for Format. The one exception is a culture with an empty Name, which is
    /// swapped for en-US. The property is read before any other step, so a null culture throws
    /// NullReferenceException here. Each call builds a new immutable instance. The table itself is
    /// static and shared by all instances.
    /// </summary>
    public static ShellText For(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
    {
        "fr" => new ShellText(ShellLanguage.French, culture),
        "ar" => new ShellText(ShellLanguage.Arabic, culture),
        _ => new ShellText(ShellLanguage.English, culture.Name is "" ? CultureInfo.GetCultureInfo("en-US") : culture)
    };

    /// <summary>
    /// [English, French, Darija] for every string the shell shows. The Windows window shows
    /// text this table writes, one language at a time.
    /// </summary>
    private static readonly Dictionary<ShellString, string[]> Table = new()
    {
        [ShellString.Loading] = ["Loading BeldeTo…", "Chargement de BeldeTo…", "جارٍ تحميل BeldeTo…"],
        [ShellString.Retry] = ["Retry", "Réessayer", "إعادة المحاولة"],
        [ShellString.PrinterSetup] = ["Printer setup", "Configuration des imprimantes", "إعداد الطابعات"],
        [ShellString.ChangeServer] = ["Change server…", "Changer de serveur…", "تغيير الخادم…"],
        [ShellString.Exit] = ["Exit", "Quitter", "خروج"],
        [ShellString.LinkBlocked] = ["This link is outside the configured BeldeTo service.", "Ce lien est en dehors du service BeldeTo configuré.", "هذا الرابط خارج خدمة BeldeTo المضبوطة."],
        [ShellString.PageFailed] = ["Could not load BeldeTo. Check your connection and retry.", "Impossible de charger BeldeTo. Vérifiez la connexion et réessayez.", "تعذّر تحميل BeldeTo. تحقّق من الاتصال ثم أعد المحاولة."],
        [ShellString.PageLoaded] = ["BeldeTo loaded; checking server…", "BeldeTo est chargé ; vérification du serveur…", "تم تحميل BeldeTo؛ جارٍ التحقق من الخادم…"],
        [ShellString.BrowserStopped] = ["The application window stopped. Retry to recover saved state.", "La fenêtre de l'application s'est arrêtée. Réessayez pour récupérer l'état enregistré.", "توقفت نافذة التطبيق. أعد المحاولة لاستعادة الحالة المحفوظة."],
        [ShellString.WebViewMissing] = ["Microsoft Edge WebView2 Runtime is required. Run the BeldeTo installer, then retry.", "Microsoft Edge WebView2 Runtime est requis. Lancez le programme d'installation de BeldeTo, puis réessayez.", "يلزم Microsoft Edge WebView2 Runtime. شغّل برنامج تثبيت BeldeTo ثم أعد المحاولة."],
        [ShellString.OpenFailed] = ["BeldeTo could not open. Retry or contact your administrator.", "BeldeTo n'a pas pu s'ouvrir. Réessayez ou contactez votre administrateur.", "تعذّر فتح BeldeTo. أعد المحاولة أو اتصل بالمسؤول."],
        [ShellString.ServerReachable] = ["Server reachable", "Serveur accessible", "الخادم متاح"],
        [ShellString.ServerUnavailable] = ["Server unavailable — reconnect to complete transactions.", "Serveur indisponible — reconnectez-vous pour terminer les opérations.", "الخادم غير متاح — أعد الاتصال لإتمام العمليات."],
        [ShellString.SignOutFirst] = ["Sign out in BeldeTo before changing this PC's server.", "Déconnectez-vous de BeldeTo avant de changer le serveur de ce PC.", "سجّل الخروج من BeldeTo قبل تغيير خادم هذا الحاسوب."],
        [ShellString.ReconnectFirst] = ["Reconnect so BeldeTo can confirm sign-out before changing servers.", "Reconnectez-vous pour que BeldeTo confirme la déconnexion avant de changer de serveur.", "أعد الاتصال ليتأكد BeldeTo من تسجيل الخروج قبل تغيير الخادم."],
        [ShellString.ChangeNotConfirmed] = ["The connection change could not be confirmed. Local state has been preserved.", "Le changement de connexion n'a pas pu être confirmé. L'état local est conservé.", "تعذّر تأكيد تغيير الاتصال. تم الاحتفاظ بالحالة المحلية."],
        [ShellString.ExportFilter] = ["BeldeTo export", "Export BeldeTo", "ملف تصدير BeldeTo"],
        [ShellString.CheckForUpdates] = ["Check for updates", "Rechercher des mises à jour", "البحث عن تحديثات"],
        [ShellString.InstallUpdateNow] = ["Install update now", "Installer la mise à jour maintenant", "تثبيت التحديث الآن"],
        [ShellString.About] = ["About BeldeTo", "À propos de BeldeTo", "حول BeldeTo"],
        [ShellString.UpdateChecking] = ["Checking for updates…", "Recherche de mises à jour…", "جارٍ البحث عن تحديثات…"],
        [ShellString.UpdateDownloading] = ["Downloading update {0}…", "Téléchargement de la mise à jour {0}…", "جارٍ تنزيل التحديث {0}…"],
        [ShellString.UpdateReady] = ["Update {0} is ready. Install now, or leave the PC on with the app closed overnight.", "La mise à jour {0} est prête. Installez-la maintenant, ou laissez le PC allumé avec l'application fermée cette nuit.", "التحديث {0} جاهز. ثبّته الآن، أو اترك الحاسوب يعمل والتطبيق مغلقًا طوال الليل."],
        [ShellString.InstallNowButton] = ["Install now", "Installer maintenant", "ثبّته الآن"],
        [ShellString.UpdatedPrinterDown] = ["Updated to version {0}, but the printer service did not start", "Mis à jour vers la version {0}, mais le service d'impression n'a pas démarré", "تم التحديث إلى الإصدار {0}، لكن خدمة الطباعة لم تبدأ"],
        [ShellString.AppUpdating] = ["BeldeTo is being updated. Open it again in a few minutes.", "BeldeTo est en cours de mise à jour. Rouvrez-le dans quelques minutes.", "يجري تحديث BeldeTo. افتحه من جديد بعد بضع دقائق."],
        [ShellString.Updating] = ["Updating…", "Mise à jour en cours…", "جارٍ التحديث…"],
        [ShellString.UpdateFailed] = ["Update failed: {0}", "Échec de la mise à jour : {0}", "فشل التحديث: {0}"],
        [ShellString.UpdateBlocked] = ["Update needs an administrator", "La mise à jour nécessite un administrateur", "التحديث يحتاج إلى مسؤول"],
        [ShellString.UpToDate] = ["BeldeTo is up to date", "BeldeTo est à jour", "BeldeTo محدَّث"],
        [ShellString.UpdatedTo] = ["Updated to version {0}", "Mis à jour vers la version {0}", "تم التحديث إلى الإصدار {0}"],
        [ShellString.TryAgain] = ["Try again", "Réessayer", "أعد المحاولة"],
        [ShellString.CheckAgain] = ["Check again", "Vérifier à nouveau", "تحقّق مجددًا"],
        [ShellString.ConfirmInstallTitle] = ["Install update", "Installer la mise à jour", "تثبيت التحديث"],
        [ShellString.ConfirmInstall] = ["BeldeTo will close for a few minutes to install version {0}, then open again. Sales already saved are kept.\n\nInstall now?", "BeldeTo va se fermer quelques minutes pour installer la version {0}, puis se rouvrir. Les ventes déjà enregistrées sont conservées.\n\nInstaller maintenant ?", "سيُغلق BeldeTo بضع دقائق لتثبيت الإصدار {0} ثم يُفتح من جديد. المبيعات المحفوظة تبقى محفوظة.\n\nهل تريد التثبيت الآن؟"],
        [ShellString.UpdatesUnavailable] = ["Updates could not be started on this PC. Ask an administrator to reinstall BeldeTo.", "Les mises à jour n'ont pas pu démarrer sur ce PC. Demandez à un administrateur de réinstaller BeldeTo.", "تعذّر بدء التحديثات على هذا الحاسوب. اطلب من المسؤول إعادة تثبيت BeldeTo."],
        [ShellString.AboutVersion] = ["Version {0}", "Version {0}", "الإصدار {0}"],
        [ShellString.AboutChannel] = ["Update channel: {0}", "Canal de mise à jour : {0}", "قناة التحديث: {0}"],
        [ShellString.ChannelPreview] = ["preview", "préversion", "تجريبية"],
        [ShellString.ChannelStable] = ["stable", "stable", "مستقرة"],
        [ShellString.ChannelNone] = ["automatic updates are not set up", "mises à jour automatiques non configurées", "التحديثات التلقائية غير مُعدّة"],
        [ShellString.AboutState] = ["Updates: {0}", "Mises à jour : {0}", "التحديثات: {0}"],
        [ShellString.AboutLastCheck] = ["Last check: {0}", "Dernière vérification : {0}", "آخر تحقق: {0}"],
        [ShellString.Never] = ["never", "jamais", "أبدًا"],
        [ShellString.StateCurrent] = ["up to date", "à jour", "محدَّث"],
        [ShellString.StateChecking] = ["checking", "vérification en cours", "جارٍ التحقق"],
        [ShellString.StateDownloading] = ["downloading version {0}", "téléchargement de la version {0}", "جارٍ تنزيل الإصدار {0}"],
        [ShellString.StateReady] = ["version {0} ready to install", "version {0} prête à installer", "الإصدار {0} جاهز للتثبيت"],
        [ShellString.StateInstalling] = ["installing", "installation en cours", "جارٍ التثبيت"],
        [ShellString.StateFailed] = ["failed: {0}", "échec : {0}", "فشل: {0}"],
        [ShellString.StateBlocked] = ["waiting for an administrator: {0}", "en attente d'un administrateur : {0}", "بانتظار المسؤول: {0}"],
        [ShellString.StateUnknown] = ["no update information yet", "pas encore d'information de mise à jour", "لا توجد معلومات تحديث بعد"],
        [ShellString.ReasonOffline] = ["could not reach the update server; check the internet connection", "serveur de mises à jour injoignable", "تعذّر الوصول إلى خادم التحديثات"],
        [ShellString.ReasonRejected] = ["the update information was rejected", "les informations de mise à jour ont été refusées", "رُفضت معلومات التحديث"],
        [ShellString.ReasonExpired] = ["the update information has expired", "les informations de mise à jour ont expiré", "انتهت صلاحية معلومات التحديث"],
        [ShellString.ReasonClock] = ["check this PC's date and time", "vérifiez la date et l'heure de ce PC", "تحقّق من تاريخ هذا الحاسوب ووقته"],
        [ShellString.ReasonDownload] = ["the download did not finish; check the internet connection", "le téléchargement n'a pas abouti", "لم يكتمل التنزيل"],
        [ShellString.ReasonPackage] = ["the downloaded file failed verification and was thrown away; check again to download it afresh", "le fichier téléchargé a été refusé", "رُفض الملف الذي تم تنزيله"],
        [ShellString.ReasonNothingStaged] = ["no update is ready to install", "aucune mise à jour n'est prête à installer", "لا يوجد تحديث جاهز للتثبيت"],
        [ShellString.ReasonShellsOpen] = ["BeldeTo stayed open in another Windows session", "BeldeTo est resté ouvert dans une autre session Windows", "بقي BeldeTo مفتوحًا في جلسة Windows أخرى"],
        [ShellString.ReasonBusy] = ["another installation was running", "une autre installation était en cours", "كان هناك تثبيت آخر قيد التشغيل"],
        [ShellString.ReasonBackup] = ["the database could not be backed up first; nothing was changed", "la base de données n'a pas pu être sauvegardée avant ; rien n'a été modifié", "تعذّر نسخ قاعدة البيانات احتياطيًا أولًا؛ لم يتغيّر شيء"],
        [ShellString.ReasonArchive] = ["the current version could not be saved first; nothing was changed", "la version actuelle n'a pas pu être sauvegardée avant ; rien n'a été modifié", "تعذّر حفظ الإصدار الحالي أولًا؛ لم يتغيّر شيء"],
        [ShellString.ReasonServicesBusy] = ["the services did not stop in time; nothing was changed", "les services ne se sont pas arrêtés à temps ; rien n'a été modifié", "لم تتوقف الخدمات في الوقت المحدد؛ لم يتغيّر شيء"],
        [ShellString.ReasonInstallerRefused] = ["the installer refused to run; nothing was changed", "le programme d'installation a refusé de s'exécuter ; rien n'a été modifié", "رفض برنامج التثبيت العمل؛ لم يتغيّر شيء"],
        [ShellString.ReasonRolledBack] = ["the new version did not start; the previous version was restored", "la nouvelle version n'a pas démarré ; la version précédente a été restaurée", "لم يعمل الإصدار الجديد؛ تمت استعادة الإصدار السابق"],
        [ShellString.ReasonAdministrator] = ["an interrupted update must be finished by an administrator", "un administrateur doit terminer une mise à jour interrompue", "يجب على المسؤول إكمال تحديث متوقف"],
        [ShellString.ReasonUnknown] = ["see the update log on this PC", "voir le journal de mise à jour sur ce PC", "راجع سجل التحديث على هذا الحاسوب"],
        [ShellString.ReasonSchemaChanged] = ["the new version had already upgraded the database; an administrator must restore it", "la nouvelle version avait déjà mis à niveau la base de données ; un administrateur doit la restaurer", "كان الإصدار الجديد قد رقّى قاعدة البيانات؛ يجب على المسؤول استعادتها"],
        [ShellString.ReasonPrinter] = ["the update installed, but the printer service did not start", "la mise à jour est installée, mais le service d'impression n'a pas démarré", "تم تثبيت التحديث، لكن خدمة الطباعة لم تبدأ"],
        [ShellString.ReasonSchemaUnknown] = ["the database could not be checked after the failed install; an administrator must check it", "la base de données n'a pas pu être vérifiée après l'échec de l'installation ; un administrateur doit la contrôler", "تعذّر فحص قاعدة البيانات بعد فشل التثبيت؛ يجب على المسؤول التحقق منها"],

        [ShellString.NoReleasePublished] = ["No update published yet", "Aucune mise à jour publiée pour l'instant", "لم يُنشر أي تحديث بعد"],
        [ShellString.StateNoRelease] = ["no update published yet", "aucune mise à jour publiée pour l'instant", "لم يُنشر أي تحديث بعد"],
        [ShellString.StateNotChecked] = ["not checked yet", "pas encore vérifiées", "لم يتم التحقق بعد"],
        [ShellString.ReasonNoRelease] = ["no update has been published yet", "aucune mise à jour n'a encore été publiée", "لم يُنشر أي تحديث بعد"],
        [ShellString.ReasonFeedError] = ["the update server answered with an error", "le serveur de mises à jour a répondu par une erreur", "ردّ خادم التحديثات بخطأ"],
        [ShellString.ReasonNotChecked] = ["no check has run yet", "aucune vérification n'a encore eu lieu", "لم يجرِ أي تحقق بعد"],
        [ShellString.ReasonSetupTimeout] = ["the installer did not finish in time", "le programme d'installation n'a pas fini à temps", "لم ينتهِ برنامج التثبيت في الوقت المحدد"],
        [ShellString.UpdateDownloadingProgress] = English("Downloading update {0}… {1} of {2} MB ({3}%)"),
        [ShellString.UpdateVerifying] = English("Verifying the downloaded update…"),
        [ShellString.StateVerifying] = English("verifying the download"),
        [ShellString.ReasonFileInUse] = English("a file was in use, so the previous version was restored; restart the PC and try again"),
        [ShellString.AppSetupRunning] = ["BeldeTo setup is running. Open BeldeTo again when it finishes.", "L'installation de BeldeTo est en cours. Rouvrez BeldeTo quand elle sera terminée.", "يجري تثبيت BeldeTo. افتح BeldeTo مجددًا عند انتهائه."],
        [ShellString.AppAlreadyRunning] = ["BeldeTo is already open for this Windows account.", "BeldeTo est déjà ouvert pour ce compte Windows.", "BeldeTo مفتوح بالفعل لحساب Windows هذا."],
        [ShellString.AppStartFailed] = ["BeldeTo could not start ({0}). Keep this PC's app data and contact support.", "BeldeTo n'a pas pu démarrer ({0}). Conservez les données de l'application sur ce PC et contactez l'assistance.", "تعذّر تشغيل BeldeTo ({0}). احتفظ ببيانات التطبيق على هذا الحاسوب واتصل بالدعم."],

        // The window to set an owner's password when it has been forgotten. English is the fallback
        // for a shop language the product does not speak yet, and it is wrong for a staff member,
        // so every line here is in all three languages.
        [ShellString.ResetOwnerTitle] = ["Reset the owner's password", "Réinitialiser le mot de passe du propriétaire", "إعادة تعيين كلمة مرور المالك"],
        [ShellString.ResetOwnerIntro] = ["Choose the owner and type their new password twice. They are signed out everywhere and sign in again with the new password.", "Choisissez le propriétaire et saisissez deux fois son nouveau mot de passe. Il est déconnecté partout et se reconnecte avec le nouveau mot de passe.", "اختر المالك واكتب كلمة مروره الجديدة مرتين. يُسجَّل خروجه من كل مكان ثم يسجّل الدخول بكلمة المرور الجديدة."],
        [ShellString.ResetOwnerWho] = ["Owner", "Propriétaire", "المالك"],
        [ShellString.ResetOwnerPassword] = ["New password (at least 4 characters)", "Nouveau mot de passe (au moins 4 caractères)", "كلمة المرور الجديدة (4 أحرف على الأقل)"],
        [ShellString.ResetOwnerConfirm] = ["The same password again", "Le même mot de passe encore une fois", "كلمة المرور نفسها مرة أخرى"],
        [ShellString.ResetOwnerSave] = ["Set the password", "Définir le mot de passe", "تعيين كلمة المرور"],
        [ShellString.Cancel] = ["Cancel", "Annuler", "إلغاء"],
        [ShellString.ResetOwnerLoading] = ["Reading the shop's owners…", "Lecture des propriétaires de la boutique…", "جارٍ قراءة مالكي المحل…"],
        [ShellString.ResetOwnerSaving] = ["Setting the password…", "Définition du mot de passe…", "جارٍ تعيين كلمة المرور…"],
        [ShellString.ResetOwnerDone] = ["The password of {0} is set. They can sign in with it now.", "Le mot de passe de {0} est défini. Cette personne peut se connecter avec dès maintenant.", "تم تعيين كلمة مرور {0}. يمكنه تسجيل الدخول بها الآن."],
        [ShellString.ResetOwnerNoOwners] = ["This shop has no active owner.", "Cette boutique n'a aucun propriétaire actif.", "لا يوجد مالك نشط لهذا المحل."],
        [ShellString.ResetOwnerNotSetUp] = ["This shop is not set up yet. Open BeldeTo to set it up.", "Cette boutique n'est pas encore configurée. Ouvrez BeldeTo pour la configurer.", "لم يُعَدّ هذا المحل بعد. افتح BeldeTo لإعداده."],
        [ShellString.ResetOwnerNotFound] = ["This owner is no longer active. Close this window and open it again.", "Ce propriétaire n'est plus actif. Fermez cette fenêtre et rouvrez-la.", "لم يعد هذا المالك نشطًا. أغلق هذه النافذة وافتحها من جديد."],
        [ShellString.ResetOwnerFailed] = ["The password could not be set. Check that BeldeTo is installed and its services are running, then try again.", "Le mot de passe n'a pas pu être défini. Vérifiez que BeldeTo est installé et que ses services fonctionnent, puis réessayez.", "تعذّر تعيين كلمة المرور. تحقّق من أن BeldeTo مثبّت وأن خدماته تعمل، ثم أعد المحاولة."],
        [ShellString.ResetOwnerNeedsAdministrator] = ["Resetting the owner's password needs Windows administrator permission.", "La réinitialisation du mot de passe du propriétaire nécessite l'autorisation d'administrateur Windows.", "تتطلب إعادة تعيين كلمة مرور المالك صلاحية مسؤول Windows."],
        [ShellString.ResetOwnerDiscard] = ["Close without setting the password?", "Fermer sans définir le mot de passe ?", "هل تريد الإغلاق دون تعيين كلمة المرور؟"],
        [ShellString.PasswordTooShort] = ["Use at least 4 characters.", "Utilisez au moins 4 caractères.", "استخدم 4 أحرف على الأقل."],
        [ShellString.PasswordTooLong] = ["This password is too long. Use a shorter one.", "Ce mot de passe est trop long. Choisissez-en un plus court.", "كلمة المرور هذه طويلة جدًا. اختر كلمة أقصر."],
        [ShellString.PasswordsDiffer] = ["The two passwords are not the same.", "Les deux mots de passe ne sont pas identiques.", "كلمتا المرور غير متطابقتين."],
        [ShellString.ResetOwnerListFailed] = ["The shop's owners could not be read. Check that BeldeTo is installed and its services are running, then open this window again.", "Les propriétaires de la boutique n'ont pas pu être lus. Vérifiez que BeldeTo est installé et que ses services fonctionnent, puis rouvrez cette fenêtre.", "تعذّرت قراءة مالكي المحل. تحقّق من أن BeldeTo مثبّت وأن خدماته تعمل، ثم افتح هذه النافذة من جديد."],

        // The build is for one kind of PC. A copy whose record names no PC at all says so.
        [ShellString.InstallUnclear] = English("This BeldeTo install cannot show what kind of PC this is, so it did not open. Contact support."),
        // Said after a forced check that did not bring the update.
        [ShellString.UpdateStillOlder] = English("This PC still runs version {0}."),

        // Joining a shop. A cashier PC finds the server PC on this network on its own; whoever
        // keeps the till presses Allow on the server PC, and until then nothing else opens.
        [ShellString.JoinTitle] = English("Joining your shop"),
        [ShellString.JoinLooking] = English("Looking for your shop on this network…"),
        [ShellString.JoinNothingFound] = English("No shop found yet. This PC keeps looking.\n\n1. Turn on the server PC and open BeldeTo on it.\n2. Connect this PC to the same network as the server PC: the same router or the same Wi-Fi.\n3. If nothing changes after a few minutes, call VelraNor support."),
        [ShellString.JoinChoose] = English("Choose your shop. Someone must then press Allow on that shop's server PC."),
        [ShellString.JoinWaiting] = English("Asking to join {0}. Open BeldeTo on the server PC and press Allow there. This window moves on by itself."),
        [ShellString.JoinSeenAt] = English("The server PC shows this PC at {0}."),
        [ShellString.JoinBusy] = English("Asking to join {0}, but the server PC has too many PCs waiting to show this one. On the server PC, answer those first. This PC keeps asking."),
        // A server with this shop's name answers from a different key. Nothing here joins that server.
        [ShellString.ServerReplaced] = English("A server with this shop's name answers with a different key, so this PC refuses it. First check that the shop's server PC is on. If it was really replaced: Start menu, BeldeTo, Join a shop again, then press Allow on the shop's own server PC, and nowhere else. If nobody replaced it, call VelraNor support."),
        [ShellString.ServerReplacedShort] = English("A server with this shop's name has a different key, so this PC refuses it."),
        [ShellString.WhatToDo] = English("What to do"),
        [ShellString.JoinYourShop] = English("your shop"),
        [ShellString.JoinRefused] = English("The server PC of {0} refused this PC, so it stays out. Ask the shop's owner, then ask again."),
        [ShellString.JoinTooOld] = English("This PC's BeldeTo is too old for the server PC. Install the latest version on this PC, then open it again."),
        [ShellString.JoinServerPc] = English("This PC runs the shop. Only cashier PCs join one."),
        [ShellString.JoinServiceDown] = English("BeldeTo's finder is not running on this PC. Restart the PC. If this comes back, run the installer again."),
        [ShellString.JoinThisShop] = English("Join this shop"),
        [ShellString.JoinAskAgain] = English("Ask again"),
        [ShellString.JoinNotThisShop] = English("This is not my shop"),
        [ShellString.JoinClose] = English("Close"),
        // Moving a PC to another shop.
        [ShellString.JoinAgainTitle] = English("Join a shop again"),
        [ShellString.JoinAgainConfirm] = English("This PC leaves its shop and looks for a shop on this network. Use this after the server PC was replaced, or when this PC goes to another shop. Sales already saved on this PC are kept. Go on?"),
        [ShellString.JoinAgainDone] = English("This PC has left its shop. Open BeldeTo to look for a shop. Someone must press Allow on the server PC."),
        [ShellString.JoinAgainNeedsAdministrator] = English("Joining a shop again needs Windows administrator permission."),
        [ShellString.JoinAgainFailed] = English("This could not be done. Check that BeldeTo is installed, then try again."),
        // The window for a PC that was lost, sold or stolen. It is removed at once and the printer
        // stops; sales it already made stay. If it comes back it has to ask to join AND be allowed.
        [ShellString.RemovePcTitle] = English("Remove a PC from the shop"),
        [ShellString.RemovePcIntro] = English("For a PC that was lost, sold or stolen. It is refused at once and its printer stops. Sales already made stay. If it comes back, it must ask to join, and someone must press Allow."),
        [ShellString.RemovePcLoading] = English("Reading the shop's PCs…"),
        [ShellString.RemovePcNone] = English("This shop has no cashier PCs."),
        [ShellString.RemovePcSave] = English("Remove this PC"),
        [ShellString.RemovePcConfirm] = English("Remove {0} from the shop?"),
        [ShellString.RemovePcWorking] = English("Removing the PC…"),
        [ShellString.RemovePcDone] = English("{0} was removed from the shop."),
        [ShellString.RemovePcLastSeen] = English("{0}, last seen {1}"),
        [ShellString.RemovePcNotSetUp] = English("This shop is not set up yet. Open BeldeTo to set it up."),
        [ShellString.RemovePcNotFound] = English("This PC is no longer in the shop. Close this window and open it again."),
        [ShellString.RemovePcNeedsAdministrator] = English("Removing a PC needs Windows administrator permission."),
        [ShellString.RemovePcFailed] = English("This could not be done. Check that BeldeTo is installed and its services are running, then try again.")
    };

    /// <summary>
    /// Lists the keys that have a row in the table, in the dictionary's enumeration order. A
    /// ShellString value with no row is absent from this list, and the indexer throws
    /// KeyNotFoundException for it. Enumerating these keys and reading each one is therefore how
    /// every row can be reached. The returned sequence is a live view of the static dictionary, not
    /// a snapshot.
    /// </summary>
    public static IEnumerable<ShellString> Keys => Table.Keys;

    /// <summary>
    /// Finds the row by key, then takes the column at the language's integer value. For example, a
    /// French instance reading ShellString.Exit gets "Quitter", and an Arabic one gets the third
    /// column. A key with no row throws KeyNotFoundException from the dictionary lookup. Rows made
    /// by English hold three copies of the same text, so they return English for every language.
    /// Placeholders such as {0} come back unfilled; use Format to fill them.
    /// </summary>
    public string this[ShellString key] => Table[key][(int)Language];

    /// <summary>
    /// Reads the text through the indexer, then fills its placeholders with string.Format using
    /// Culture. For UpdateDownloadingProgress with values "2.1.0", 12.5, 40 and 31 on a fr-FR
    /// instance, the text stays English, because that row was built by English, but 12.5 prints as
    /// "12,5". Passing fewer values than the highest placeholder index needs throws
    /// FormatException, while extra values are ignored. A row with no placeholders comes back
    /// unchanged unless it contains braces.
    /// </summary>
    public string Format(ShellString key, params object[] values) => string.Format(Culture, this[key], values);

    /// <summary>
    /// Repeats one text into all three columns, so the indexer can read any language's column
    /// without going out of range. French and Arabic users then see English for every row built
    /// this way, and their culture still applies to any values that Format fills in.
    /// </summary>
    private static string[] English(string text) => [text, text, text];

    /// <summary>
    /// Private, so For is the only way to get an instance. That keeps the language and the culture
    /// paired by For's rules, including the en-US swap for a culture with an empty name.
    /// </summary>
    private ShellText(ShellLanguage language, CultureInfo culture)
    {
        // Fixed here for the life of the instance. Both the indexer's column choice and
        // RightToLeft read this value.
        Language = language;
        // Stored as given, with no copy and no check. Any empty-name swap has already been made by
        // For before this point.
        Culture = culture;
    }
}

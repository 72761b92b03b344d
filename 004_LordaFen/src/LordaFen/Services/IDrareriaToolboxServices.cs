/*
 * Groups the toolbox's services in one place: Cdr, HTTP, session, browser, QR login, modules,
 * SelroNex, banners, uploads, state, navigation, queries, conversion, licensing and the Cdr
 * target. It also holds three function-valued hooks and ShowAbout.
 */
using System;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Services;

namespace LordaFen.Services;

public interface IDrareriaToolboxServices
{
    ICdrService Cdr { get; }

    IDrareriaHttpClient Http { get; }

    IDrareriaSessionProvider Session { get; }

    IBrowserService Browser { get; }

    IQrLoginService QrLogin { get; }

    IModuleService Module { get; }

    ISelroNexService SelroNex { get; }

    IBannerService Banner { get; }

    ISelroNexFileUploadService Upload { get; }

    IDrareriaStateStore State { get; }

    IDrareriaNavigation Navigation { get; }

    IDrareriaSelroNexQueries SelroNexQueries { get; }

    /// <summary>
    /// SilverRender and CutoutLocal both map a string to a string.
    /// </summary>
    Func<string, string> SilverRender { get; }

    Func<string, string> CutoutLocal { get; }

    /// <summary>
    /// Takes two byte arrays and returns one byte array.
    /// </summary>
    Func<byte[], byte[], byte[]> EraseLocal { get; }

    ICdrVersionConverter Convert { get; }

    ICdrLicenseGate LicenseGate { get; }

    ICdrTarget CdrTarget { get; }

    /// <summary>Shows the shell's About window, owned by the given host window.</summary>
    void ShowAbout(IntPtr owner);
}

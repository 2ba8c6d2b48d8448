/*
 * Wraps a native vector-document rendering library behind a singleton that owns one background
 * worker thread, so parsing, page access, text measurement, markup rendering, previews and PDF
 * export run off the main thread. Callers queue work with threadAddTask. The worker runs tasks in
 * Task.Order priority and posts each optional callback to vim.MainThreadActions, so results come
 * back on the main thread. Open must run first: threadAddTask drops tasks until the library is
 * marked initialized, and the worker calls Lib_Init before its first task. Opened documents are
 * shared through Cache, textures are reference counted through TextureData, and SVG shapes and
 * text widths are kept in small caches on the singleton.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.IO;
using System.Security;
using System.Text.Json;
using aux;
using fts;
using loader;
using markup;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Singleton facade over the PDFRenderPlugin native entry points. Many native calls are wrapped by
/// Do* helpers that throw on a non-zero return code, and the public Async* methods run those
/// helpers on the worker thread.
/// </summary>
[SuppressUnmanagedCodeSecurity]
public sealed class VectorDocumentProcessor
{
    /// <summary>
    /// DoParse casts Lib_Parse's int result straight to this enum, so the member order must match
    /// the native numbering, with Success as 0.
    /// </summary>
    public enum OpenResultCode
    {
        Success,
        InvalidFileName,
        ErrorWhileOpenFile,
        ErrorWhileReadFile,
        ErrorWhileProcessing,
        UnknownFileType,
        PageIndexOutOfRange,
        Unexpected
    };

    /// <summary>
    /// Explicit numbers because DoParse casts the native document type int straight to this enum.
    /// </summary>
    public enum DocumentType
    {
        Unknown = 0,
        PDF = 1,
        DWF = 2,
        DWFx = 3
    }

    /// <summary>
    /// Created lazily by Instance and cleared by Close; threadAddTask refuses work while it is
    /// null.
    /// </summary>
    private static VectorDocumentProcessor _instance;
    /// <summary>
    /// Size of the Cache's recently used list: up to three documents dropped by callers stay open
    /// for quick reuse before they are disposed.
    /// </summary>
    private const int DocumentsCountToStoreInCache = 3;
    /// <summary>
    /// Set by Open after the worker starts and cleared by Close; it gates both threadAddTask and
    /// IssuePluginEvent.
    /// </summary>
    private bool bLibInitialized = false;
    /// <summary>
    /// Static folder for the font files LoadFont reads, set from the streaming assets path in the
    /// constructor.
    /// </summary>
    private static string markupsFontsPath = null;
    private const string PDFRenderPlugin = "PDFRenderPlugin";
    /// <summary>
    /// Native render callback fetched once in the constructor and issued to the render thread by
    /// IssuePluginEvent.
    /// </summary>
    private readonly IntPtr renderEventFuncPtr;
    /// <summary>
    /// Reused readback target for tiled sheet screenshots; it is recreated only when the requested
    /// snapshot size changes.
    /// </summary>
    private Texture2D screenShotTex;

    /// <summary>
    /// Creating the instance only fetches the render callback and screen metrics; the worker and
    /// the native library start in Open.
    /// </summary>
    public static VectorDocumentProcessor Instance => _instance ?? (_instance = new VectorDocumentProcessor());

    /// <summary>
    /// Tracks opened documents so repeated requests for the same path share one native handle.
    /// </summary>
    private readonly Cache cache = new Cache(DocumentsCountToStoreInCache);
    /// <summary>
    /// Width cache for GetTextWidth, keyed by text, font size and style, capped at 100 entries with
    /// least recently used eviction.
    /// </summary>
    private readonly DictionaryLRU<TextWidthCacheKey, float> textWidthCache = new DictionaryLRU<TextWidthCacheKey, float>(100);
    /// <summary>
    /// Document and markup textures by owner hash; AcquireTexture reuses an owner's texture while
    /// its pixel size is unchanged.
    /// </summary>
    private readonly Dictionary<int, Texture2D> texturesByOwners = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Reference data by Unity instance id for each texture made by AcquireNewTexture; an entry
    /// leaves when its texture is scheduled for destruction.
    /// </summary>
    private readonly Dictionary<int, TextureData> textureReferenceData = new Dictionary<int, TextureData>();
    /// <summary>
    /// Native path objects built from SVG text, keyed by the SVG string itself; guarded by a lock
    /// and disposed in Cleanup.
    /// </summary>
    private readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();


    public const int VectorTileSize = 512;

    /// <summary>
    /// Preview size handed to Lib_Init as its previewWidth and previewHeight.
    /// </summary>
    private const int SheetThumbWidth = 224;
    private const int SheetThumbHeight = 175;

    /// <summary>
    /// SVG sources for the Shape properties further down; each is converted into a native path once
    /// and cached by GetShape.
    /// </summary>
    private const string svgClashBackground = @"<svg width=""30"" height=""30"" viewBox=""0 0 30 30"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path d=""M30 27C30 28.5 28.5 30 27 30L3.00004 30C1.50004 30 3.81881e-05 28.5 3.80688e-05 27L3.03734e-05 3C0.000116375 1.5 1.34318 -0.000193468 3.00003 0C4.49999 0.000175184 25.5 -1.62817e-05 27 3.02464e-06C28.5 2.23309e-05 30 1.50001 30 3L30 27Z"" fill=""#CC2929""/>
</svg>";
    private const string svgClash = @"<svg width=""18"" height=""18"" viewBox=""0 0 18 18"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path d=""M5.5 5.5H1.5V16.5H12.5V5.5H5.5ZM5.5 5.5V12.5H16.5V1.5H5.5V5.5ZM6.5 6.5V11.5H11.5V6.5H6.5Z"" stroke=""white"" stroke-width=""1.5""/>
</svg>";
    private const string svgPinBackground = @"<svg width=""34"" height=""30"" viewBox=""0 0 34 30"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path d=""M22 25L17 30L12 25H3.00004C1.50004 25 3.81881e-05 23.5 3.80688e-05 22L3.83128e-05 3C0.000124314 1.5 1.34318 -0.000190443 3.00004 3.04335e-06C4.5 0.000178208 29.5 -1.79506e-05 31 0C32.5001 2.0662e-05 34 1.50001 34 3V22C34 23.5 32.5001 25 31 25L22 25Z"" fill=""#CC2929""/>
</svg>";
    private const string svgPin2d = @"<svg width=""24"" height=""9"" viewBox=""0 0 24 9"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path d=""M2.5 5.5L2.09443 4.86912L0.552481 5.86037L2.34703 6.23424L2.5 5.5ZM9.5 1L9.65297 0.265765L9.35256 0.203179L9.09443 0.369116L9.5 1ZM21.5 3.5L21.9056 4.13088L23.4475 3.13963L21.653 2.76576L21.5 3.5ZM14.5 8L14.347 8.73424L14.6474 8.79682L14.9056 8.63088L14.5 8ZM2.90557 6.13088L9.90557 1.63088L9.09443 0.369116L2.09443 4.86912L2.90557 6.13088ZM9.34703 1.73424L21.347 4.23424L21.653 2.76576L9.65297 0.265765L9.34703 1.73424ZM21.0944 2.86912L14.0944 7.36912L14.9056 8.63088L21.9056 4.13088L21.0944 2.86912ZM14.653 7.26576L2.65297 4.76576L2.34703 6.23424L14.347 8.73424L14.653 7.26576Z"" fill=""white""/>
</svg>";
    private const string svgPin3d = @"<svg width=""22"" height=""21"" viewBox=""0 0 22 21"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path d=""M8.5 12.5L8.5 1.5M8.5 12.5L1.5 16.5M8.5 12.5L20.5 15.5M8.5 1.5L1.5 6L1.5 16.5M8.5 1.5L20.5 4.5L20.5 15.5M1.5 16.5L13 19.5L20.5 15.5"" stroke=""white"" stroke-width=""1.5""/>
</svg>";
    private const string svgQrEvvirelIcon = @"<svg width=""52"" height=""52"" viewBox=""0 0 52 52"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"">
<path fill-rule=""evenodd"" d=""M45.0871 0.54541C48.6013 0.54541 51.4511 3.39524 51.4511 6.90947H51.4545V45.0904C51.4545 48.6047 48.6047 51.4545 45.0904 51.4545H6.90947C3.39524 51.4545 0.54541 48.6047 0.54541 45.0904V6.90947C0.54541 3.39524 3.39524 0.54541 6.90947 0.54541H45.0871ZM43.8385 28.0713C47.201 26.9752 49.0492 23.3597 47.9564 19.9905H47.9767C46.8772 16.6213 43.2618 14.7799 39.8926 15.8726C38.2805 16.3953 37.0225 17.4982 36.2637 18.8708C34.5268 22.0107 32.4931 22.0377 30.0176 20.5504C28.8575 19.8388 27.4848 19.4273 26.0144 19.4273H25.9975C24.5338 19.4273 23.1612 19.8354 22.001 20.5504C19.5188 22.0377 17.4885 22.0107 15.7583 18.8708C14.9927 17.4982 13.7381 16.3953 12.1227 15.8726C8.75345 14.7799 5.13804 16.6213 4.04194 19.9905C2.94922 23.3597 4.79403 26.9752 8.1565 28.0713C9.7686 28.5974 11.4347 28.4456 12.8579 27.7778C14.9658 26.7897 17.7448 26.8942 18.6048 29.5248C19.4581 32.1622 17.2659 33.8755 14.9826 34.3173C13.438 34.6174 12.0046 35.4741 11.0063 36.8434C8.92545 39.7101 9.5595 43.7167 12.4262 45.801C15.2895 47.8852 19.3029 47.2478 21.3838 44.3845C22.3787 43.0152 22.7497 41.3795 22.5575 39.8214C22.2674 37.5111 23.2286 34.9007 25.9975 34.9007C28.7664 34.9007 29.7276 37.5111 29.4342 39.8214C29.2453 41.3795 29.6129 43.0152 30.6078 44.3845C32.6887 47.2478 36.7021 47.8818 39.5654 45.801C42.4321 43.7201 43.0662 39.7101 40.9853 36.8434C39.987 35.4707 38.5537 34.6141 37.0056 34.3173C34.7291 33.8755 32.537 32.1622 33.3902 29.5248C34.2536 26.8942 37.0293 26.793 39.1371 27.7778C40.5604 28.4456 42.2264 28.594 43.8385 28.0713ZM32.4122 10.4528C32.4122 13.9941 29.5354 16.8675 25.9975 16.8675C22.4597 16.8675 19.5862 13.9907 19.5828 10.4528C19.5828 6.91162 22.4597 4.04155 25.9975 4.04155C29.5387 4.04155 32.4122 6.91162 32.4122 10.4528Z"" fill=""black""/>
</svg>";
    private const string svgEvvirelPdfHeaderLogo = @"<svg xmlns=""http://www.w3.org/2000/svg"" width=""63"" height=""12"" viewBox=""0 0 63 12"" fill=""none"">
  <g clip-path=""url(#clip0_1173_51775)"">
    <path d=""M38.3597 1.04132C38.3597 0.745263 38.4591 0.498158 38.6581 0.298421C38.8578 0.0994737 39.0994 0 39.3836 0C39.6797 0 39.9268 0.0994737 40.1257 0.298421C40.3255 0.497368 40.4249 0.745263 40.4249 1.04132C40.4249 1.33737 40.3255 1.58526 40.1257 1.78421C39.9268 1.98316 39.6789 2.08263 39.3836 2.08263C39.0986 2.08263 38.857 1.98316 38.6581 1.78421C38.4591 1.58526 38.3597 1.33737 38.3597 1.04132Z"" fill=""black""/>
    <path d=""M38.497 11.5342V3.84868C38.497 3.6371 38.6684 3.46579 38.8799 3.46579H39.9236C40.1352 3.46579 40.3065 3.6371 40.3065 3.84868V11.5342C40.3065 11.7458 40.1352 11.9171 39.9236 11.9171H38.8799C38.6684 11.9163 38.497 11.745 38.497 11.5342Z"" fill=""black""/>
    <path d=""M20.8784 5.28237C20.2949 5.355 19.7984 5.46632 19.3894 5.61711C19.0491 5.74263 18.7476 5.87289 18.4847 6.00947C18.2968 6.10658 18.1515 6.36947 18.1515 6.58105V11.535C18.1515 11.7466 17.9802 11.9179 17.7686 11.9179H16.7249C16.5134 11.9179 16.342 11.7466 16.342 11.535V3.83132C16.342 3.61974 16.5134 3.44842 16.7249 3.44842H17.7686C17.9802 3.44842 18.1515 3.61974 18.1515 3.83132V4.20079C18.1515 4.41237 18.1476 4.60895 18.1428 4.63895C18.1381 4.66974 18.1381 4.69421 18.1428 4.69421C18.1428 4.69421 18.1586 4.68143 18.1826 4.65975C18.2313 4.61588 18.3203 4.53558 18.427 4.45105C18.517 4.38 18.6157 4.30737 18.7231 4.23316C18.956 4.07368 19.2126 3.92842 19.4913 3.79816C19.7699 3.66711 20.0605 3.55895 20.362 3.47368C20.5341 3.42474 20.7063 3.39 20.876 3.36868C21.086 3.34342 21.2581 3.51711 21.2581 3.72789V4.85684C21.2589 5.07 21.0884 5.25553 20.8784 5.28237Z"" fill=""black""/>
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M23.7513 8.7071C23.7513 9.00316 23.8026 9.25658 23.9052 9.46658C24.0078 9.67737 24.1413 9.84789 24.307 9.97895C24.472 10.11 24.6655 10.2071 24.8873 10.2687C25.1091 10.3311 25.3397 10.3626 25.5789 10.3626C25.841 10.3626 26.156 10.3176 26.5263 10.2261C26.7955 10.1597 27.0639 10.0295 27.3307 9.83605C27.502 9.7121 27.7381 9.72474 27.8763 9.88579C28.0499 10.0879 28.2694 10.3437 28.4407 10.5466C28.5773 10.7076 28.5639 10.9626 28.4013 11.0976C28.0089 11.4237 27.5999 11.6479 27.1744 11.7718C26.6455 11.9258 26.1126 12.0024 25.5781 12.0024C25.0886 12.0024 24.6244 11.94 24.187 11.8145C23.7489 11.6897 23.3613 11.4987 23.0257 11.2429C22.6894 10.9863 22.4249 10.665 22.2323 10.2782C22.0381 9.89132 21.9418 9.43579 21.9418 8.91237V6.69237C21.9418 6.18 22.0294 5.71895 22.2055 5.31C22.3815 4.90026 22.6278 4.55289 22.946 4.26868C23.2641 3.98447 23.6328 3.765 24.0528 3.61184C24.4728 3.45789 24.9331 3.38132 25.4328 3.38132C25.9436 3.38132 26.4149 3.45553 26.846 3.60316C27.277 3.75158 27.6497 3.96474 27.9615 4.24342C28.2734 4.52289 28.5149 4.86079 28.6847 5.25947C28.8552 5.65816 28.9405 6.11289 28.9405 6.62526V7.89868C28.9405 8.11026 28.7691 8.28158 28.5576 8.28158H24.0663C23.8547 8.28 23.7513 8.45447 23.7513 8.7071ZM26.6368 5.43789C26.3068 5.17026 25.9136 5.03684 25.4589 5.03684C25.0034 5.03684 24.6078 5.17658 24.2723 5.45526C23.936 5.73395 23.7686 6.15237 23.7686 6.71053C23.7686 6.90158 23.8728 6.98368 24.0836 6.98368H26.8168C27.0284 6.98368 27.1318 6.90237 27.1318 6.71053C27.1318 6.15158 26.9668 5.70553 26.6368 5.43789Z"" fill=""black""/>
    <path d=""M35.1556 4.09818C34.7605 5.3638 33.8835 8.17299 33.5715 9.17763C33.56 9.2149 33.5494 9.25088 33.5395 9.28478C33.4953 9.43472 33.4631 9.54409 33.4168 9.54474C33.3698 9.54474 33.3364 9.43608 33.2906 9.28683C33.2803 9.25305 33.2693 9.21715 33.2573 9.18L31.5449 3.83132C31.4802 3.63 31.2568 3.46658 31.0452 3.46658H29.7963C29.5847 3.46658 29.4718 3.62763 29.5428 3.82658L32.3226 11.5571C32.3944 11.7561 32.6234 11.9171 32.8349 11.9171H33.9299C34.1415 11.9171 34.3705 11.7553 34.4415 11.5563L37.2055 3.82658C37.2765 3.62763 37.1628 3.46579 36.9513 3.46579H35.7363C35.5247 3.46579 35.302 3.62921 35.2389 3.83132L35.1556 4.09818Z"" fill=""black""/>
    <path d=""M41.6976 10.8521V11.5342C41.6976 11.745 41.8697 11.9163 42.0813 11.9171H47.8878C48.0994 11.9171 48.2707 11.7458 48.2707 11.5342V10.7289C48.2707 10.5174 48.0994 10.3461 47.8878 10.3461H44.3344C44.1228 10.3461 44.0581 10.2126 44.1899 10.0468L48.0323 5.22079C48.1642 5.055 48.2707 4.74947 48.2707 4.53789V3.84868C48.2707 3.6371 48.0994 3.46579 47.8878 3.46579H42.3197C42.1081 3.46579 41.9368 3.6371 41.9368 3.84868V4.65395C41.9368 4.86553 42.1081 5.03684 42.3197 5.03684H45.652C45.8636 5.03684 45.9276 5.17105 45.7957 5.33605L41.9368 10.17C41.8041 10.335 41.6976 10.6405 41.6976 10.8521Z"" fill=""black""/>
    <path d=""M49.3018 4.61921V3.84868C49.3018 3.6371 49.4731 3.46579 49.6847 3.46579H50.0455C50.257 3.46579 50.4284 3.29447 50.4284 3.08289V1.81658C50.4284 1.605 50.5997 1.43368 50.8113 1.43368H51.8557C52.0673 1.43368 52.2386 1.605 52.2386 1.81658V3.08211C52.2386 3.29368 52.4099 3.465 52.6215 3.465H54.0584C54.2699 3.465 54.4413 3.63632 54.4413 3.84789V4.61842C54.4413 4.83 54.2699 5.00132 54.0584 5.00132H52.6215C52.4099 5.00132 52.2386 5.17263 52.2386 5.38421V8.82553C52.2386 9.36079 52.312 9.74447 52.4605 9.97816C52.6081 10.2118 52.927 10.3279 53.4165 10.3279C53.5649 10.3279 53.7584 10.3137 53.9968 10.2853C54.1191 10.2711 54.2431 10.2497 54.3678 10.2213C54.5707 10.1763 54.7689 10.29 54.8155 10.4961L55.0057 11.3368C55.0523 11.5429 54.9291 11.7711 54.7247 11.8247C54.4934 11.8855 54.2534 11.9274 54.0055 11.9495C53.6234 11.9834 53.3194 12.0008 53.092 12.0008C52.5907 12.0008 52.1715 11.9353 51.8328 11.805C51.4941 11.6739 51.2218 11.4868 51.0149 11.2413C50.8081 10.9966 50.6589 10.695 50.5665 10.3366C50.4749 9.97816 50.4284 9.57079 50.4284 9.11605V5.385C50.4284 5.17342 50.257 5.00211 50.0455 5.00211H49.6847C49.4731 5.00211 49.3018 4.83079 49.3018 4.61921Z"" fill=""black""/>
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M62.6494 10.2608C62.8491 9.87395 62.9494 9.42947 62.9494 8.92895V6.48789C62.9494 5.98658 62.8578 5.54289 62.6755 5.15605C62.4931 4.76921 62.2389 4.44158 61.9136 4.17395C61.5891 3.90632 61.2094 3.70421 60.776 3.56763C60.3426 3.43105 59.8689 3.36237 59.3557 3.36237C58.8765 3.36237 58.4202 3.43105 57.9868 3.56763C57.5534 3.70421 57.1705 3.90395 56.8397 4.16526C56.5089 4.42737 56.2436 4.75184 56.0439 5.13868C55.8441 5.52632 55.7447 5.97 55.7447 6.47053V8.92895C55.7447 9.43026 55.841 9.87395 56.0352 10.2608C56.2286 10.6484 56.4884 10.9697 56.8136 11.2255C57.1389 11.4813 57.521 11.6747 57.9607 11.8058C58.4005 11.9361 58.8592 12.0016 59.3384 12.0016C59.8057 12.0016 60.2565 11.9368 60.6899 11.8058C61.1234 11.6755 61.5086 11.4813 61.8449 11.2255C62.182 10.9689 62.4505 10.6476 62.6494 10.2608ZM60.9781 5.98421C61.0863 6.20605 61.1399 6.47684 61.1399 6.795V8.58789C61.1399 8.90605 61.0863 9.17684 60.9781 9.39868C60.8699 9.62053 60.7302 9.79974 60.5597 9.93632C60.3891 10.0737 60.1957 10.1732 59.9794 10.2355C59.7631 10.2979 59.5523 10.3295 59.3478 10.3295C58.8584 10.3295 58.4376 10.1984 58.0847 9.93632C57.7318 9.675 57.5549 9.22579 57.5549 8.58789V6.795C57.5549 6.47684 57.6094 6.20605 57.7176 5.98421C57.8257 5.76237 57.9655 5.58316 58.136 5.44658C58.3065 5.31079 58.4999 5.21053 58.7163 5.14816C58.9326 5.08579 59.1426 5.05421 59.3478 5.05421C59.5523 5.05421 59.7631 5.08579 59.9794 5.14816C60.1949 5.21053 60.3891 5.31 60.5597 5.44658C60.7302 5.58316 60.8699 5.76237 60.9781 5.98421Z"" fill=""black""/>
    <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M11.0616 0C11.8845 0 12.5519 0.667326 12.5519 1.49023H12.5526V10.4308C12.5526 11.2537 11.8853 11.9211 11.0624 11.9211H2.12182C1.29892 11.9211 0.631592 11.2537 0.631592 10.4308V1.49023C0.631592 0.667326 1.29892 0 2.12182 0H11.0616ZM10.7696 6.55538C11.557 6.29872 11.9898 5.45212 11.7339 4.66317H11.7386C11.4812 3.87423 10.6346 3.44303 9.84565 3.69891C9.46815 3.82132 9.17358 4.07956 8.99589 4.40098C8.58918 5.13622 8.11297 5.14254 7.5333 4.79427C7.26163 4.62764 6.94021 4.53129 6.59589 4.53129H6.59194C6.24919 4.53129 5.92777 4.62685 5.6561 4.79427C5.07486 5.14254 4.59944 5.13622 4.1943 4.40098C4.01503 4.07956 3.72125 3.82132 3.34297 3.69891C2.55402 3.44303 1.70743 3.87423 1.45076 4.66317C1.19489 5.45212 1.62687 6.29872 2.41424 6.55538C2.79173 6.67858 3.18186 6.64304 3.51513 6.48667C4.00871 6.25528 4.65946 6.27976 4.86084 6.89575C5.06064 7.51333 4.54731 7.91451 4.01266 8.01797C3.65096 8.08825 3.31533 8.28885 3.08156 8.60948C2.5943 9.28075 2.74277 10.219 3.41404 10.707C4.08453 11.1951 5.02431 11.0458 5.51158 10.3753C5.74455 10.0547 5.83142 9.67167 5.78641 9.30682C5.71849 8.76585 5.94357 8.15459 6.59194 8.15459C7.24031 8.15459 7.46539 8.76585 7.39668 9.30682C7.35245 9.67167 7.43853 10.0547 7.67151 10.3753C8.15877 11.0458 9.09856 11.1943 9.76904 10.707C10.4403 10.2198 10.5888 9.28075 10.1015 8.60948C9.86776 8.28806 9.53212 8.08747 9.16963 8.01797C8.63656 7.91451 8.12323 7.51333 8.32304 6.89575C8.52521 6.27976 9.17516 6.25607 9.66875 6.48667C10.002 6.64304 10.3921 6.67779 10.7696 6.55538ZM8.09401 2.4298C8.09401 3.25902 7.42037 3.93188 6.59194 3.93188C5.76351 3.93188 5.09065 3.25823 5.08986 2.4298C5.08986 1.60058 5.76351 0.928516 6.59194 0.928516C7.42116 0.928516 8.09401 1.60058 8.09401 2.4298Z"" fill=""black""/>
  </g>
  <defs>
    <clipPath id=""clip0_1173_51775"">
      <rect width=""62.3684"" height=""12"" fill=""white"" transform=""translate(0.631592)""/>
    </clipPath>
  </defs>
</svg>";
    /// <summary>
    /// Pending worker tasks kept sorted by Task.Order, lowest first, with insertion order kept
    /// among equal orders; all access takes a lock on the list itself.
    /// </summary>
    private readonly LinkedList<Task> tasksList = new LinkedList<Task>();
    /// <summary>
    /// Signalled on every enqueue and on stop, so a worker blocked in threadStep wakes up.
    /// </summary>
    private readonly AutoResetEvent threadNewTaskEvent = new AutoResetEvent(false);
    private Thread thread = null;
    /// <summary>
    /// Loop flag for threadLoop; threadStop clears it and then waits for the worker to null thread.
    /// </summary>
    private bool isThreadRunning = false;

    /// <summary>
    /// Gathers only main-thread data: the render callback pointer, the fonts folder and a UI-scaled
    /// screen extent. Example: a 1920x1080 screen with ui3Scale 1.5 gives MinScreenExtentUiScaled =
    /// 1080 / 1.5 = 720.
    /// </summary>
    public VectorDocumentProcessor()
    {
        renderEventFuncPtr = GetRenderEventFunc();
        markupsFontsPath = PlatformHelperShared.StreamingAssetsPath;
        Resolution resolution = Screen.currentResolution;
        MinScreenExtentUiScaled = Mathf.Min(resolution.width, resolution.height) / UnityHelpersShared.ui3Scale;
    }

    /// <summary>
    /// Stops the worker and the native library and forgets the singleton, so the next Instance
    /// access builds a new processor that is not yet opened.
    /// </summary>
    public static void CloseInstance()
    {
        if (_instance != null)
        {
            _instance.Close();
            _instance = null;
        }
    }

    /// <summary>
    /// Queues a font for the native library under the given style. On Android the file is read on
    /// the calling thread through UnityWebRequest, since the streaming assets folder there is not a
    /// plain file path, and the bytes go to Lib_LoadFont; elsewhere the full path goes to
    /// Lib_LoadFontFromFile. The native load runs on the worker in both cases. Errors caught here
    /// are only logged; errors in the queued task are logged by threadStep.
    /// </summary>
    private void LoadFont(TextStyle style, string name)
    {
        try
        {
            var fileName = Path.Combine(markupsFontsPath, name);
            if (Application.platform == RuntimePlatform.Android)
            {
                byte[] buf;
                using (var request = new UnityWebRequest(fileName))
                {
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SendWebRequest();
                    // Blocks the calling thread until the request finishes; nothing yields inside
                    // this loop.
                    while (!request.isDone)
                    {
                    }

                    // An error is only logged; the data, which may be null, is still queued for
                    // loading.
                    if (!string.IsNullOrEmpty(request.error))
                    {
                        Debug.LogError($"an error occurred while opening: '{fileName}'");
                    }

                    buf = request.downloadHandler.data;
                    Debug.Log($"load file: {fileName}, size: {buf?.Length}");
                }

                // buf is captured by the lambda, so the downloaded bytes stay alive until the
                // worker loads them.
                threadAddTask(() =>
                {
                    DoLoadFont(style, buf);
                });
            }
            else
            {
                threadAddTask(() =>
                {
                    DoLoadFontFromFile(style, fileName);
                });
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Three font files across two styles; both Regular files are registered for TextStyle.Regular,
    /// in this order.
    /// </summary>
    private void LoadDefaultFonts()
    {
        LoadFont(TextStyle.Regular, "NotoSansUI-Regular.ttf");
        LoadFont(TextStyle.Regular, "NotoSansCJK-Regular.ttc");
        LoadFont(TextStyle.CondensedBold, "NotoSans-SemiCondensedBold.ttf");
    }

    #region API

    /// <summary>
    /// Returns the native render callback that IssuePluginEvent later passes to
    /// GL.IssuePluginEvent.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern IntPtr GetRenderEventFunc();

    #region Lib Init

    /// <summary>
    /// Delegate types the native library calls back into; their instances are held in static fields
    /// near Init so they stay reachable while native code holds them.
    /// </summary>
    internal delegate int GetClockTickDelegate();

    internal delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen);

    internal delegate void LogFuncDelegate(bool error, IntPtr pStr);

    /// <summary>
    /// Called once on the worker thread at the start of threadLoop, with the thumbnail size and the
    /// three managed callbacks.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_Init(int previewWidth, int previewHeight,
        GetClockTickDelegate getclocktickfunc, ConvertRTLDelegate rtlConvertFunc, LogFuncDelegate logFunc);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_Deinit();

    #endregion

    #region Lib Render

    /// <summary>
    /// Bit flags combined into ImageBufferParams.flags; each value is a power of two so several can
    /// be set at once.
    /// </summary>
    [Flags]
    public enum ERenderFlags
    {
        None = 0,
        Flip = 1,
        ForceRedraw = 2,
        Incremental = 4,
        Clear = 8,
        NoUploadSync = 16
    }

    [DllImport("PDFRenderPlugin")]
    internal static extern IntPtr Lib_GetRenderBufferPixelsPtr(IntPtr renderBuffer);

    /// <summary>
    /// done is an in/out flag the native renderer writes back, so DoRender passes it by ref.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_Render(IntPtr renderBuffer, ref ImageBufferParams bufparams, [In, Out] ref bool done);

    /// <summary>
    /// Plain value layout passed by ref to Lib_Render and Lib_RenderMarkups; field order must match
    /// what the native side reads.
    /// </summary>
    public struct ImageBufferParams
    {
        public IntPtr pageHandle;
        public int left;
        public int top;
        public int width;
        public int height;
        public int rotation;
        public ERenderFlags flags;
        public IntPtr texturePointer;
        public int textureWidth;
        public int textureHeight;
        public int destX;
        public int destY;
        public int destWidth;
        public int destHeight;

        public int renderTimeLimit;
    }

    #endregion

    #region PageSegments
    /// <summary>
    /// Two-call pattern: with a null buffer it reports the point count, then it fills a buffer of
    /// that size (see DoDumpPageSegments).
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_DumpPageSegments(IntPtr handle, IntPtr dstSegmentPoints, [In, Out] ref int segmentPointsCount);
    #endregion

    #region Page Extens

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetPageExtents(IntPtr handle, [In, Out] ref float width, [In, Out] ref float height);

    /// <summary>
    /// Reads page sizes from the document handle without opening each page; OpenDocument uses it
    /// through the array overload of DoGetPageExtents.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetPageExtentsByIndex(IntPtr docHandle, int pageIdx, [In, Out] ref float width,
        [In, Out] ref float height);
    #endregion

    #region Open Close

    [DllImport("PDFRenderPlugin")]
    internal static extern int
        Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);

    [DllImport("PDFRenderPlugin")]
    internal static extern int
        Lib_ClosePage(IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CloseDocument(IntPtr handle);
    #endregion

    #region Markup
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_ClearMarkup(IntPtr page, IntPtr handle);

    /// <summary>
    /// Cast to int for Lib_CreateMarkup, so the numeric values are the codes the native side
    /// receives.
    /// </summary>
    public enum EMarkupType
    {
        Unsupported = 0,
        Line = 1,
        Rect = 2,
        Ellipse = 3,
        Polyline = 4,
        Poly = 5,
        Text = 6,
        TextPointer = 7,
        Pen = 8,
        PdfPath = 9,

        PdfUriAnnot = 100
    } ;

    /// <summary>
    /// Pinned and passed by address to Lib_UpdateMarkup and Lib_GetTextExtents, and as arrays to
    /// Lib_ImportMarkups and the PNG render calls; filled by
    /// IVectorMarkupDrawablePart.UpdateRenderData or IVectorPack.UnpackVector.
    /// </summary>
    public struct MarkupData
    {
        public byte[] textString;
        public float[] points;
        public IntPtr handle;
        public EMarkupType markupType;
        public float left;
        public float top;
        public float width;
        public float height;
        public float rotation;
        public int fillColor;
        public int fillRule;
        public float strokeThinkness;
        public int strokeColor;
        public int strokeType;
        public int startType;
        public int endType;
        public float arrowSize;
        public float startX;
        public float startY;
        public float endX;
        public float endY;
        public float calloutX;
        public float calloutY;
        public bool calloutHasBorder;
        public int textColor;
        public int textAlignment;
        public float textSize;
        public float textMargins;
        public TextStyle textStyle;
        public TextWrapMode textWrap;
        public TextTrimMode textTrim;
        public float rounding;
    }

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CreateMarkup(IntPtr page, int markupType, [In, Out] ref IntPtr handle);


    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_DestroyMarkupPage(IntPtr page);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_ChangeMarkupOrder(IntPtr page, IntPtr handle, int pos);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_RenderMarkups(IntPtr renderBuffer, ref ImageBufferParams bufparams);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CreateMarkupPage(float ratio, [In, Out] ref IntPtr page);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_AcquireMarkupsRenderBuffer([In, Out] ref IntPtr handle);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_AcquireDocRenderBuffer([In, Out] ref IntPtr handle);

    #endregion

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_UpdateMarkup(IntPtr page, IntPtr handle, IntPtr markupData);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetTextExtents(IntPtr page, IntPtr markupData, [In, Out] ref float width,
        [In, Out] ref float height);

    /// <summary>
    /// Measures a UTF-8 string without any page. width and height are in/out: callers seed them
    /// with limits or zero and read the measured values back.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetTextLineExtents(
        IntPtr argUtf8String,
        float fontSize,
        int style,
        int wrapMode,
        int trimMode,
        [In, Out] ref float width,
        [In, Out] ref float height);

    #region Viewport

    /// <summary>
    /// Viewports are read as a count first and then one by one by index; see DoGetViewportData.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetViewportsCount(IntPtr hPage, [In, Out] ref int count);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetViewportData(IntPtr hPage, int idx,
        [In, Out] ref DocumentViewport documentViewportDataPtr);

    /// <summary>
    /// Bounds plus two scales; SheetViewportsComparer orders these by the area spanned by
    /// minX..maxX and minY..maxY.
    /// </summary>
    public struct DocumentViewport
    {
        public double scaleX;
        public double scaleY;

        public float minX;
        public float minY;
        public float maxX;
        public float maxY;
    }

    #endregion

    #region Thumbnails

    /// <summary>
    /// Opens a document from a UTF-8 path pointer and returns a handle, a page count and a type
    /// code; DoParse casts the return value to OpenResultCode.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_Parse(IntPtr pathStringPtr, [In, Out] ref IntPtr handle, [In, Out] ref int pagesCount, [In, Out] ref int docType);

    /// <summary>
    /// DoRenderPreviewAndOCR passes zero for the sheet name pointer.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_RenderPreviewAndOCR(IntPtr handle, int rotation, IntPtr thumbPathStringPtr,
        IntPtr previewOCRpathStringPtr, IntPtr sheetNameStringPtr);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetPageLabel(IntPtr handle, IntPtr sheetNameStringPtr);
    #endregion

    #region Fonts

    /// <summary>
    /// Passed to the native font and text calls either directly or as int, so member order is the
    /// native style index.
    /// </summary>
    public enum TextStyle
    {
        Regular,
        CondensedBold
    };

    public enum TextWrapMode
    {
        None = 0,
        Wrap = 1,
        WrapInfinit = 2
    }

    public enum TextTrimMode
    {
        None = 0,
        CharacterEllipsis = 1
    }

    /// <summary>MarkupData.textAlignment codes, in markup.TextAlignmentEnum's order.</summary>
    public static class TextAlign
    {
        public const int Left = 0, Center = 1, Right = 2;
    }

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_LoadFont(TextStyle style, IntPtr dataPtr);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_LoadFontFromFile(TextStyle style, IntPtr fileNameStrPtr);
    #endregion

    #region Render to png
    /// <summary>
    /// Both lengths are written back by the native call and decide how many bytes of the two PNG
    /// buffers are copied out.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_RenderToPngWithPreview(IntPtr parameters, [In, Out]ref int resultLength, 
	        [In, Out]ref int resultPreviewLength);

    /// <summary>
    /// Draws markups over the RGBA buffer already in the params; convertRGBA2BGRA requests a
    /// channel swap.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_RenderMarkupsToBuffer(IntPtr parameters, float pageWidth, float pageHeight, bool convertRGBA2BGRA);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_MakePreviewAndEncodeToPNG(IntPtr parameters, [In, Out]ref int resultLength,
        [In, Out]ref int resultPreviewLength);
    #endregion

    #region DoGetTexts/ TextBlocks

    /// <summary>
    /// Two-call pattern used by DoGetPageTextsUtf8: a null buffer asks for the size, which includes
    /// the trailing NUL.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_GetPageTextUtf8(IntPtr hpage, IntPtr text_utf8, [In, Out] ref int buf_size);

    /// <summary>
    /// Calls the callback once per text block and passes ctx back unchanged; DoGetPageTextBlocks
    /// uses ctx to carry a GCHandle.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int EnumeratePageTextBlocks(
        IntPtr handle,
        TextBlockEnumCallbackDelegate callback,
        IntPtr ctx);

    /// <summary>
    /// Sequential layout matching the native text block record; the string pointer is read during
    /// the callback, and its bytes are copied into managed chars right away.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct TextBlockInternal
    {
        public IntPtr ptrNullTerminatedUtf8String;
        public float left;
        public float top;
        public float right;
        public float bottom;
    };

    internal delegate void TextBlockEnumCallbackDelegate(
        ref TextBlockInternal textBlock,
        IntPtr ctx);
    #endregion


    #region Export Pages

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CreateDocument([In, Out] ref IntPtr handle);

    /// <summary>
    /// Copies one source page into the destination document at dstPageIdx, and writes the index it
    /// used to pageIdx; VectorSheetExportTask checks that it matches the index requested.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_ImportPage(IntPtr handleDst, int dstPageIdx, IntPtr handleSrcDoc, IntPtr handleSrcDwfPage, IntPtr srcPath, int srcPageIdx, int rotation,
        [In, Out] ref int pageIdx);

    /// <summary>
    /// Takes a pinned MarkupData array and the page aspect as width divided by height.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_ImportMarkups(IntPtr handleDst, int dstPageIdx, float aspect,
        IntPtr markupsArrayPtr);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_SaveDocument(IntPtr handle, IntPtr fileName);

    #endregion

    #region ApprovalMarkups
    /// <summary>
    /// Creates an empty page of the given size; LegacySheetExportTask fills it with image tiles.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CreatePage(IntPtr handleDoc, int idx, float width, float height, [In, Out] ref IntPtr handlePage);

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_InsertImageIntoPage(IntPtr handle, float left, float top, float width, float height, IntPtr data);

    /// <summary>
    /// Builds a native path from UTF-8 SVG text and fills the PathObject, including the handle that
    /// Lib_DestroyPDFPath later takes.
    /// </summary>
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CreatePDFPathFromSVG(IntPtr contentStrPtr, ref PathObject pdfPathObject);
    
    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_DestroyPDFPath(IntPtr handle);
    
    /// <summary>
    /// Per-point flags in PathPoint arrays from Lib_DumpPageSegments; the raw numbers are the
    /// native codes.
    /// </summary>
    public enum PathPointType
    {
        CloseFigure = (int)0x01,
        LineTo = (int)0x02,
        BezierTo = (int)0x04,
        MoveTo = (int)0x06
    }

    public struct PathPoint
    {
        public float x,  y;
        public PathPointType flag;
    }

    public struct PathObject
    {
        public IntPtr hPdfPathObject;
        public int fillColor;
        public int fillRule;
        public int strokeColor;
        public float strokeWidth;
        public float width;
        public float height;
    }

    public struct BBox
    {
        public float left, top, right, bottom;
    }

    public struct TextSelection
    {
        public int idxFirstChar;
        public int length;
    }

    #endregion

    #region XOD extension

    [DllImport("PDFRenderPlugin")]
    internal static extern int Lib_CloseExportPage(IntPtr handle);

    #endregion

    #endregion

    /// <summary>
    /// The same ui3Scale the constructor uses; AcquireTexture multiplies UI sizes by it to get
    /// texture pixels.
    /// </summary>
    public float UiViewportScale => UnityHelpersShared.ui3Scale;

    public float MinScreenExtentUiScaled { get; }

    #region Tasks

    /// <summary>
    /// Asks Unity to run the native render callback with event id 1 on the render thread. It does
    /// nothing before Open, after Close, or when the plugin returned no callback.
    /// </summary>
    public static void IssuePluginEvent()
    {
        if (_instance != null && _instance.bLibInitialized)
        {
            if (_instance.renderEventFuncPtr != IntPtr.Zero)
            {
                GL.IssuePluginEvent(_instance.renderEventFuncPtr, 1);
            }
        }
    }

    /// <summary>
    /// BGRA32 is the format this class uses for every texture the native renderer draws into.
    /// </summary>
    public static Texture2D CreateNewTextureCompatibleWithPDFRender(int width, int height, bool mipmaps = false, bool assumeNoLongerReadable = true)
    {
        return TextureHelper.CreateEmpty("VecDocProcessor", width, height, TextureFormat.BGRA32, mipmaps, true, assumeNoLongerReadable);
    }

    public static RenderTexture GetCompatibleRenderTexture(int width, int height)
    {
        return TextureHelper.GetRenderTexture("VectorDocumentProcessor RenderTilesToTexture", true, width, height, 0, RenderTextureFormat.BGRA32);
    }

    /// <summary>
    /// Creates a BGRA32 texture, uploads it once and registers a TextureData under its instance id,
    /// so later render requests can reference count it. With noLongerReadable true the CPU copy is
    /// dropped by that Apply and only the GPU copy remains, which is why FillZero must run before
    /// it.
    /// </summary>
    public Texture2D AcquireNewTexture(int width, int height, bool fillWithZero = false, bool mipmaps = false, bool noLongerReadable = true)
    {
        Texture2D texture = CreateNewTextureCompatibleWithPDFRender(width, height, mipmaps, noLongerReadable);
        if (fillWithZero)
        {
            texture.FillZero();
        }

        texture.Apply(false, noLongerReadable);

        var textureInstanceId = texture.GetInstanceID();
        // An existing entry is kept rather than overwritten.
        if (!textureReferenceData.TryGetValue(textureInstanceId, out TextureData data))
        {
            data = new TextureData(texture);
            textureReferenceData.Add(textureInstanceId, data);
        }
        return texture;
    }

    public Texture2D AcquireDocumentTexture(int ownerHashCode, Vector2 uiViewportSize)
    {
        return AcquireTexture(ownerHashCode, uiViewportSize, true);
    }

    /// <summary>
    /// Point filtering, so markup pixels are sampled without smoothing.
    /// </summary>
    public Texture2D AcquireMarkupTexture(int ownerHashCode, Vector2 uiViewportSize)
    {
        var result = AcquireTexture(ownerHashCode, uiViewportSize, true);
        result.filterMode = FilterMode.Point;
        return result;
    }

    public bool TryGetTexture(int ownerHashCode, out Texture2D texture) => texturesByOwners.TryGetValue(ownerHashCode, out texture);

    /// <summary>
    /// Sizes are truncated to whole pixels after scaling; for example, a 400.7x300 UI viewport with
    /// scale 2 gives 801x600. A texture of the same size is returned as is. Otherwise the old
    /// texture is cancelled, which destroys it at end of frame once no render task references it,
    /// and a new texture replaces it for this owner.
    /// </summary>
    private Texture2D AcquireTexture(int ownerHashCode, Vector2 desiredUiSize, bool noLongerReadable)
    {
        var desiredSize = desiredUiSize * UiViewportScale;
        Vector2Int logicalSize = new Vector2Int((int)desiredSize.x, (int)desiredSize.y);
        
        var ok = texturesByOwners.TryGetValue(ownerHashCode, out Texture2D texture);
        if (ok && texture.width == logicalSize.x && texture.height == logicalSize.y)
        {
            return texture;
        }

        // Release unnecessary texture
        if (texture != null)
        {
            CancelRender(texture);
        }

        // Owner textures are created without mipmaps and never zero-filled.
        texture = AcquireNewTexture(logicalSize.x, logicalSize.y, false, false, noLongerReadable);
        texturesByOwners[ownerHashCode] = texture;
        return texture;
    }

    /// <summary>
    /// Returns null for a texture that did not come from AcquireNewTexture or whose entry is
    /// already gone.
    /// </summary>
    private TextureData AddReference(Texture texture)
    {
        var instanceId = texture.GetInstanceID();
        if (!textureReferenceData.TryGetValue(instanceId, out TextureData result))
        {
            Debug.LogWarning("TextureData not found!");
            return null;
        }

        result.AddReference();
        return result;
    }

    /// <summary>
    /// Runs as a task callback on the main thread; the entry is dropped once the last reference to
    /// a cancelled texture is released.
    /// </summary>
    private void RemoveReference(TextureData textureData)
    {
        if (textureData.RemoveReference())
        {
            textureReferenceData.Remove(textureData.InstanceId);
        }
    }

    /// <summary>
    /// Marks the texture's data cancelled, so tokens already queued become invalid. The entry is
    /// removed here only when no render is in flight; otherwise RemoveReference removes it when the
    /// last render finishes.
    /// </summary>
    public void CancelRender(Texture texture)
    {
        var ok = textureReferenceData.TryGetValue(texture.GetInstanceID(), out TextureData td);
        if (!ok)
        {
            Debug.LogWarning("TextureData not found!");
            return;
        }

        if (td.Cancel())
        {
            textureReferenceData.Remove(td.InstanceId);
        }
    }

    /// <summary>
    /// Handed to a markup render task so it can check, while running on the worker, whether its
    /// result is still wanted. IsValid turns false after a newer request for the same texture or
    /// after a cancel.
    /// </summary>
    public class RenderToken
    {
        private readonly TextureData _td;
        public int ThisFrame { get; }
        public bool IsValid => _td.IsValid(ThisFrame);
        /// <summary>
        /// The task can set this flag; the token itself does not read it.
        /// </summary>
        public bool Done { get; set; }

        public RenderToken(TextureData td, int thisFrame)
        {
            _td = td;
            ThisFrame = thisFrame;
        }
    }

    /// <summary>
    /// Takes a reference on the texture before queuing, so the texture cannot be destroyed while
    /// the task runs; the main-thread callback releases it. The task gets Markups order, which puts
    /// it ahead of all Default and OverlayTiles work. The returned frame number identifies this
    /// request: if two calls return 5 and 6, the first task's token reports IsValid false from the
    /// moment the second is queued.
    /// </summary>
    public int AsyncRenderMarkups(Action<RenderToken> renderTask, Texture texture)
    {
        var td = AddReference(texture);
        int frame = td.IncrementFrame();
        var token = new RenderToken(td, frame);
        threadAddTask(() =>
        {
            renderTask(token);
        }, () =>
        {
            RemoveReference(td);
        }, Task.Order.Markups);
        return token.ThisFrame;
    }
    
    /// <summary>
    /// Per-texture state shared between callers and the worker. queuedFrame changes only through
    /// Interlocked and is read by worker tasks. The reference count and the cancel flag change
    /// through AddReference, RemoveReference and Cancel. The texture is destroyed once it is both
    /// cancelled and unreferenced, whichever of the two comes last.
    /// </summary>
    public class TextureData
    {
        //increments each time a new request for texture render is created
        private long queuedFrame = 0;
        //increments each time a new reference to this texture is acquired
        private int refsCount = 0;
        private bool isCanceled = false;
        private readonly Texture2D texture;
        /// <summary>
        /// Native pointer fetched once, at construction.
        /// </summary>
        public IntPtr NativeTexturePtr { get; }
        public int InstanceId { get; }
        /// <summary>
        /// Settable record of the last rendered frame; this class only stores it.
        /// </summary>
        public int RenderedFrame { get; set; }

        public TextureData(Texture2D texture)
        {
            this.texture = texture;
            InstanceId = texture.GetInstanceID();
            NativeTexturePtr = texture.GetNativeTexturePtr();
        }

        /// <summary>
        /// A token is valid only for the newest queued request: with queuedFrame at 7, frame 6 is
        /// stale and frame 7 is current unless the texture was cancelled.
        /// </summary>
        public bool IsValid(int frame)
        {
            return !isCanceled && System.Threading.Interlocked.Read(ref queuedFrame) == frame;
        }

        public void AddReference() => refsCount++;

        public int IncrementFrame()
        {
            return (int)System.Threading.Interlocked.Increment(ref queuedFrame);
        }

        public bool RemoveReference()
        {
            // Clamped at zero, so an extra release cannot drive the count negative.
            refsCount = Mathf.Max(0, --refsCount);
            if (refsCount > 0)
                return false;

            // A texture that is not cancelled stays alive with zero references, because its owner
            // may still render into it.
            if (!isCanceled)
                return false;

            // Destruction is deferred to a coroutine that waits for end of frame.
            Singleton<AppEntryPointBase>.Instance.StartCoroutine(DestroyTexture());
            return true;
        }

        /// <summary>
        /// Returns true when destruction was scheduled here, which tells the caller to drop the
        /// dictionary entry.
        /// </summary>
        public bool Cancel()
        {
            isCanceled = true;
            if (refsCount == 0)
            {
                Singleton<AppEntryPointBase>.Instance.StartCoroutine(DestroyTexture());
                return true;
            }

            return false;
        }

        /// <summary>
        /// The texture stays alive until the current frame's rendering has ended.
        /// </summary>
        private System.Collections.IEnumerator DestroyTexture()
        {
            yield return new WaitForEndOfFrame();
            TextureHelper.DestroyTexture(texture);
        }
    }
    #endregion

    /// <summary>
    /// Width and height of 10 give DoCreateMarkupPage an aspect ratio of 1. Runs synchronously on
    /// the calling thread and throws if the native call fails.
    /// </summary>
    public IntPtr CreateMarkupPage()
    {
        DoCreateMarkupPage(out IntPtr pageHandle, 10, 10);
        return pageHandle;
    }

    /// <summary>
    /// Synchronous on the calling thread; throws if the native call fails.
    /// </summary>
    public IntPtr AcquireMarkupsRenderBuffer()
    {
        DoAcquireMarkupsRenderBuffer(out IntPtr rawHandle);
        return rawHandle;
    }

    public IntPtr AcquireDocRenderBuffer()
    {
        DoAcquireDocRenderBuffer(out IntPtr rawHandle);
        return rawHandle;
    }

    /// <summary>
    /// The markup data is filled from the part on the calling thread, so the worker measures a
    /// snapshot taken at call time. The measured width and height reach the callback on the main
    /// thread.
    /// </summary>
    public void AsyncGetTextExtents(IntPtr pageHandle, IVectorMarkupDrawablePart part, Action<float, float> callback)
    {
        float tw = 0, th = 0;
        var data = new MarkupData();
        part.UpdateRenderData(ref data);
        
        threadAddTask(() =>
        {
            DoGetTextExtents(pageHandle, ref data, ref tw, ref th);
        }, () =>
        {
            callback(tw, th);
        });
    }

    /// <summary>
    /// pageHandle is not used. Measurement uses Regular style with no wrapping or trimming,
    /// starting from zero width and height.
    /// </summary>
    public void AsyncGetTextLineExtents(IntPtr pageHandle, string text, float fontSize, Action<float, float> callback)
    {
        float width = 0f, height = 0f;
        threadAddTask(() =>
        {
            DoGetTextLineExtents(text, fontSize, TextStyle.Regular, TextWrapMode.None, TextTrimMode.None, ref width, ref height);
        }, () =>
        {
            callback(width, height);
        });
    }

    /// <summary>
    /// Runs the native measurement synchronously on the calling thread and memoizes the width; the
    /// height is measured and then dropped. Example: measuring "Total" at size 12 in Regular twice
    /// calls the native library once, unless 100 other keys were added after its last use and
    /// pushed it out.
    /// </summary>
    public float GetTextWidth(string text, float fontSize, TextStyle style)
    {
        var key = new TextWidthCacheKey() {fontSize = fontSize, style = style, text = text};
        if (textWidthCache.TryGetValue(key, out float width))
        {
            return width;
        }

        float height = 0f;
        DoGetTextLineExtents(text, fontSize, style, TextWrapMode.None, TextTrimMode.None, ref width, ref height);
        textWidthCache.Add(key, width);

        return width;
    }

    /// <summary>
    /// Value key for textWidthCache. fontSize is compared exactly, so 12f and 12.0001f are separate
    /// entries.
    /// </summary>
    struct TextWidthCacheKey : IEquatable<TextWidthCacheKey>
    {
        public string text;
        public float fontSize;
        public TextStyle style;

        public override int GetHashCode()
        {
            unchecked
            {
                // The usual 17/31 multiply-add hash over the three fields; unchecked, so overflow
                // wraps instead of throwing.
                var hashCode = 17;
                hashCode = hashCode * 31 + text.GetHashCode();
                hashCode = hashCode * 31 + fontSize.GetHashCode();
                hashCode = hashCode * 31 + style.GetHashCode();
                return hashCode;
            }
        }

        public bool Equals(TextWidthCacheKey other)
        {
            return text.Equals(other.text)
                && fontSize == other.fontSize
                && style == other.style;
        }

        public override bool Equals(object other)
        {
            return other is TextWidthCacheKey && Equals((TextWidthCacheKey) other);
        }
        
    }
    
    /// <summary>
    /// maxWidth and maxHeight seed the in/out values for the native call, and the tuple returns
    /// what the call writes back; both default to zero. Runs synchronously on the calling thread.
    /// </summary>
    public static (float, float) GetTextExtents(string text, float fontSize, TextStyle style, 
        TextWrapMode wrapMode, TextTrimMode trimMode, float maxWidth = 0f, float maxHeight = 0f)
    {
        float width = maxWidth, height = maxHeight;
        DoGetTextLineExtents(text, fontSize, style, wrapMode, trimMode, ref width, ref height);
        return (width, height);
    }

    /// <summary>
    /// Opens the page only long enough to read its size and label, then closes it; it runs on the
    /// worker during AsyncGetDocumentListDescriptions.
    /// </summary>
    private void GetPageData(IntPtr handle, int pageIdx, out Vector2 extents, out string pageLabel)
    {
        var hpage = IntPtr.Zero;
        DoOpenPage(handle, pageIdx, ref hpage);
        DoGetPageExtents(hpage, out extents);
        DoGetPageLabel(hpage, out pageLabel);
        DoClosePage(hpage);
    }

    /// <summary>
    /// Coroutine that describes each path in turn, yielding the running progress while worker tasks
    /// run. Each document takes two worker passes: a parse, then a walk over every page for its
    /// size and label. Progress grows only per page: with 4 paths each document is worth 0.25, so a
    /// 5-page document adds 0.05 per page. The callback gets one DocumentDesc per path handled and
    /// success false when paths is empty or breakProcessAct stopped the run.
    /// </summary>
    public IEnumerable<float> AsyncGetDocumentListDescriptions(List<string> paths, Action<VectorDocumentImportResult> callback, Func<bool> breakProcessAct)
    {
        var result = new VectorDocumentImportResult();
        if (paths.Count == 0)
        {
            result.success = false;
            callback(result);
            yield break;
        }
        // Shared with the result, so documents added by the worker appear in result.docsDesc.
        var pagesCounter = new List<VectorDocumentImportResult.DocumentDesc>(paths.Count);
        result.docsDesc = pagesCounter;
        float progress = 0f, progressDeltaPerDoc = 1f / paths.Count;
        bool bBreak = false;
        foreach (var path in paths)
        {
            // Written by the worker and polled by this coroutine on each resume.
            bool resParse = false, finished = false;
            var handle = IntPtr.Zero;
            int pagesCount = 0;
            DocumentType docType = DocumentType.Unknown;
            threadAddTask(() =>
            {
                resParse = DoParse(path, ref handle, ref pagesCount, out docType, out var res_);
                // A file with no pages counts as a failed parse.
                resParse &= pagesCount > 0;
                finished = true;
            });
            // Yields the unchanged progress until the parse task sets finished.
            while (!finished)
                yield return progress;
            bBreak = breakProcessAct();
            if (!bBreak)
            {
                if (resParse)
                {
                    VectorDocumentImportResult.DocumentDesc ddata = new VectorDocumentImportResult.DocumentDesc
                    {
                        pagesCount = pagesCount,
                        documentType = docType
                    };
                    // Reused as the completion flag for the page pass.
                    finished = false;
                    threadAddTask(() =>
                    {
                        try
                        {
                            // Spreads this document's share of progress across its pages.
                            var progressDeltaPerPage = progressDeltaPerDoc / ddata.pagesCount;
                            for (int i = 0; i < ddata.pagesCount; ++i)
                            {
                                bBreak = breakProcessAct();
                                if (breakProcessAct()) break;
                                GetPageData(handle, i, out var ext, out var pageLabel);
                                var p = new VectorDocumentImportResult.PagePreviewDesc(path, i, ext, pageLabel);
                                ddata.previewDescs.Add(p);
                                progress += progressDeltaPerPage;
                            }
                            // Added after all pages, or after an early break; an exception skips
                            // this line, which leaves the path without an entry.
                            pagesCounter.Add(ddata);
                        }
                        catch (Exception e)
                        {
                            var msg = $"AsyncGetDocumentListDescriptions: {e}";
                            UnityDispatcher.BeginInvoke(()=> Debug.Log(msg));
                        }
                        finally
                        {
                            finished = true;
                        }
                    });
                    while (!finished)
                        yield return progress;
                }
                else
                {
                    // Default-valued placeholder, so a failed document still takes its place in
                    // the list.
                    var ddata = new VectorDocumentImportResult.DocumentDesc();
                    pagesCounter.Add(ddata);
                }
            }
            // The parse handle is closed on the worker whenever the parse succeeded, including
            // when the run is being broken off.
            if (resParse)
            {
                threadAddTask(() =>
                {
                    DoCloseDocument(handle);
                });
            }
            bBreak = bBreak || breakProcessAct();
            if (bBreak) break;
        }
        // A final 1, so a caller tracking progress ends at completion even after a break.
        yield return 1f;
        result.success = !bBreak;
        callback(result);
    }

    /// <summary>
    /// check runs on the worker just before the work, so a caller can call off a queued preview.
    /// The callback gets true only when check passed, the document parsed, and rendering and text
    /// extraction finished without an exception. The document is parsed just for this call, outside
    /// the cache.
    /// </summary>
    public void AsyncGetSheetPreview(string path, int pageIdx, int rotation, string thumbPath, string stampPath,
        string metaPath, Func<bool> check, Action<bool> callback)
    {
        bool checkResult = false;
        threadAddTask(() =>
        {
            checkResult = check();
            if(!checkResult) return;
            var handle = IntPtr.Zero;
            var cnt = 0;
            if (!DoParse(path, ref handle, ref cnt, out var t1, out var t2))
            {
                checkResult = false;
                return;
            }
            try
            {
                RenderPreviewAndOCR(handle, pageIdx, rotation, thumbPath, stampPath, metaPath);
            }
            catch (Exception e)
            {
                checkResult = false;
                var msg = $"AsyncGetSheetPreview: {e}";
                UnityDispatcher.BeginInvoke(() => Debug.Log(msg));
            }
            finally
            {
                // Closed even after a failed render, because the parse succeeded.
                DoCloseDocument(handle);
            }
        }, () =>
        {
            callback(checkResult);
        });
    }

    /// <summary>
    /// Parses the file and reads every page size by index without opening pages. The result code
    /// comes straight from the parse, and docDesc is null on failure. Nothing is cached here:
    /// GetDocument registers the result, while GetDocumentTextsAsync disposes it itself.
    /// </summary>
    private static OpenResultCode OpenDocument(string docPath, out VectorDocumentData docDesc)
    {
        var handle = IntPtr.Zero;
        int cnt = 0;
        DocumentType type = DocumentType.Unknown;
        if (DoParse(docPath, ref handle, ref cnt, out type, out var res))
        {
            // Reads page sizes through the handle from the parse; an error throws out of the
            // caller's worker task.
            DoGetPageExtents(handle, cnt, out var pagesExtents);
            docDesc = new VectorDocumentData(docPath, cnt, handle, pagesExtents);
        }
        else
        {
            docDesc = null;
        }

        return res;
    }

    /// <summary>
    /// Returns a retained document, either from the cache or freshly opened and activated; in both
    /// cases the caller owes one release or drop. A null or empty path fails at once with
    /// InvalidFileName.
    /// </summary>
    private OpenResultCode GetDocument(string docPath, out VectorDocumentData docDesc)
    {
        docDesc = null;
        if (string.IsNullOrEmpty(docPath))
            return OpenResultCode.InvalidFileName;

        var inCache = cache.TryGetDocument(docPath, out docDesc);
        if (inCache)
            return OpenResultCode.Success;

        var openResult = OpenDocument(docPath, out docDesc);
        if (openResult == OpenResultCode.Success)
        {
            cache.ActivateDocument(docDesc);
        }

        return openResult;
    }

    /// <summary>
    /// Wraps the result in a ScopeGuard so a using block releases it; the guard is built even when
    /// desc is null.
    /// </summary>
    private OpenResultCode GetDocument(string docPath, out VectorDocumentData.ScopeGuard descGuard)
    {
        var res = GetDocument(docPath, out VectorDocumentData desc);
        descGuard = new VectorDocumentData.ScopeGuard(desc);
        return res;
    }

    /// <summary>
    /// Opens or reuses the document on the worker and resolves one page; the callback gets the
    /// code, the document and the page on the main thread. For an out-of-range page the document's
    /// reference is released and the code becomes PageIndexOutOfRange, though the callback still
    /// receives the docDesc reference.
    /// </summary>
    public void AsyncGetDocument(string docPath, int pageIdx, Action<OpenResultCode, VectorDocumentData, VectorDocumentPageDesc> callback = null)
    {
        VectorDocumentData docDesc = null;
        VectorDocumentPageDesc pageDesc = null;
        var res = OpenResultCode.Success;
        threadAddTask(() =>
        {
            res = GetDocument(docPath, out docDesc);
            if (res == OpenResultCode.Success && !docDesc.GetPage(pageIdx, out pageDesc))
            {
                docDesc.Release(false);
                res = OpenResultCode.PageIndexOutOfRange;
            }
        }, () =>
        {
            callback?.Invoke(res, docDesc, pageDesc);
        });
    }

    /// <summary>
    /// Works only for documents already active in the cache. For any other path the task throws,
    /// threadStep logs the exception, and the callback never runs.
    /// </summary>
    public void AsyncGetPage(string path, int pageIdx, Action<VectorDocumentPageDesc> callback)
    {
        VectorDocumentPageDesc pd = null;
        threadAddTask(() =>
        {
            if (!cache.TryGetActiveOnlyDocument(path, out var d))
            {
                throw new Exception("Trying to open page for not opened document");
            }

            d.GetPage(pageIdx, out pd);
        }, () =>
        {
            callback(pd);
        });
    }

    /// <summary>
    /// immediateClose disposes the document at once; otherwise it moves to the recently used list,
    /// where it can be reopened cheaply.
    /// </summary>
    public void DropDocument(VectorDocumentData docDesc, bool immediateClose = false)
    {
        cache.DropDocument(docDesc, immediateClose);
    }

    /// <summary>
    /// Answers synchronously on the calling thread when the document is active. Otherwise it opens
    /// the document on the worker, reads the count and releases it through the guard; the callback
    /// gets null if opening failed.
    /// </summary>
    public void AsyncGetDocumentPagesCount(string path, Action<int?> callback)
    {
        if (cache.TryGetActiveOnlyDocument(path, out var d))
        {
            callback(d.TotalPagesCount);
            return;
        }

        int? result = null;
        threadAddTask(() =>
        {
            if (GetDocument(path, out VectorDocumentData.ScopeGuard desc) == OpenResultCode.Success)
            {
                using (desc)
                {
                    result = desc.Data.TotalPagesCount;
                }
            }
        }, () =>
        {
            callback(result);
        });
    }

    /// <summary>
    /// Collects page texts as UTF-8 bytes on the worker and completes the returned task with them.
    /// Each non-empty page text is preceded by one space byte, so pages A and B give a space, A's
    /// bytes, a space, B's bytes. A negative pageToProcess, such as the default -1, means all
    /// pages; an index at or beyond the page count is logged and yields an empty array. The task
    /// completes once the queued work runs.
    /// </summary>
    public System.Threading.Tasks.Task<byte[]> GetDocumentTextsAsync(string docPath, int pageToProcess = -1)
    {
        var taskCompletionSrc = new System.Threading.Tasks.TaskCompletionSource<byte[]>();
        threadAddTask(() =>
        {
            var ms = new MemoryStream(64000);
            // A document from the cache arrives retained and is released at the end; otherwise the
            // document is opened privately below and disposed.
            bool inCache = cache.TryGetDocument(docPath, out var docDesc);

            // Reuses pages the document already has open; other pages are opened just for the read
            // and closed again, so the document's page state is unchanged afterwards.
            void AppendPageTexts(int pageIdx)
            {
                bool isOpened = docDesc.IsPageOpened(pageIdx);
                VectorDocumentPageDesc pageDesc;
                if (isOpened)
                {
                    docDesc.GetPage(pageIdx, out pageDesc);
                }
                else
                {
                    var pageHandle = IntPtr.Zero;
                    DoOpenPage(docDesc.Handle, pageIdx, ref pageHandle);
                    // Temporary descriptor with zero extents; only its handle and Close are used.
                    pageDesc = new VectorDocumentPageDesc(pageIdx, Vector2.zero) { Handle = pageHandle };
                }

                DoGetPageTextsUtf8(pageDesc.Handle, out var texts);
                if (texts.Length > 0)
                {
                    ms.WriteByte((byte)' ');
                    ms.Write(texts, 0, texts.Length);
                }

                if (!isOpened)
                {
                    pageDesc.Close();
                }
            }

            try
            {
                // An open failure completes the task with an empty array; the TrySetResult in
                // finally then has no effect.
                if (!inCache && OpenDocument(docPath, out docDesc) != OpenResultCode.Success)
                {
                    taskCompletionSrc.SetResult(Array.Empty<byte>());
                    return;
                }

                if (pageToProcess < docDesc.TotalPagesCount)
                {
                    if (pageToProcess >= 0)
                    {
                        AppendPageTexts(pageToProcess);
                    }
                    else
                    {
                        for (int i = 0, n = docDesc.TotalPagesCount; i < n; i++)
                        {
                            AppendPageTexts(i);
                        }
                    }
                }
                else
                {
                    amazon.lib.Log.Write("GetDocumentTextsAsync: requested page is out of range");
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"Exception during GetDocumentTextsAsync: {e}");
            }
            finally
            {
                // TrySetResult sits in a finally in both branches, so the task completes even if
                // disposing or releasing throws.
                if (!inCache)
                {
                    try
                    {
                        docDesc?.Dispose();
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write($"Exception during GetDocumentTextsAsync: {e}");
                    }
                    finally
                    {
                        taskCompletionSrc.TrySetResult(ms.ToArray());
                    }
                }
                else
                {
                    try
                    {
                        docDesc.Release(false);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write($"Exception during GetDocumentTextsAsync: {e}");
                    }
                    finally
                    {
                        taskCompletionSrc.TrySetResult(ms.ToArray());
                    }
                }
            }
        });
        return taskCompletionSrc.Task;
    }

    /// <summary>
    /// Starts the worker, which calls Lib_Init before taking any task, then marks the library ready
    /// so threadAddTask accepts work, then queues the default fonts. No second thread is started
    /// while the first one is alive.
    /// </summary>
    public void Open()
    {
        if (thread == null)
            threadStart();
        bLibInitialized = true;
        LoadDefaultFonts();
    }

    public bool Is3DViewActive { get; set; } = default;

    /// <summary>
    /// Pending tasks are discarded rather than run, and their callbacks never fire. Clearing
    /// _instance first makes threadAddTask reject new work; threadStop then blocks until the worker
    /// has disposed the shapes and deinitialized the library.
    /// </summary>
    private void Close()
    {
        lock (tasksList)
        {
            tasksList.Clear();
        }
        _instance = null;
        threadStop();
        bLibInitialized = false;
    }

    /// <summary>
    /// One raster tile queued for PDF export: its top-left position in page units and its encoded
    /// image bytes, or null bytes for a tile with no data.
    /// </summary>
    public struct LegacySheetTaskQueueItem
    {
        public float left;
        public float top;
        public byte[] imageFileData;
    }

    /// <summary>
    /// Drives a multi-document PDF export. The constructor queues one worker task per destination
    /// file and starts loading every sheet. As each sheet loads, a SheetExportTask is queued for
    /// its file, and that file's worker task writes pages as they arrive and saves the file at the
    /// end. Progress counts finished sheets plus one step per sheet that must be downloaded;
    /// Finished turns true once every document task has run its callback or Stop was called.
    /// </summary>
    private sealed class SheetsToPDFExporter
    {
        /// <summary>
        /// One destination page. Do runs on the worker, writes the page at the position it is given
        /// and returns false on failure; DstPageIdx is the sheet's intended place, used to order
        /// the pages.
        /// </summary>
        private abstract class SheetExportTask
        {
            public int DstPageIdx { get; }
            public ralveto.Project.Sheet Sheet { get; }

            protected SheetExportTask(ralveto.Project.Sheet sheet, int dstPageIdx)
            {
                Sheet = sheet;
                DstPageIdx = dstPageIdx;
            }
            public abstract bool Do(IntPtr hDstDoc, int dstPageIdx);
            
            /// <summary>
            /// Imports markups after the page exists; an empty or null list counts as success. The
            /// aspect passed is width divided by height; for example, an 842 by 595 page gives
            /// about 1.415.
            /// </summary>
            protected static bool ExportMarkups(IntPtr hDstDoc, int dstPageIdx, Vector2 extents, List<MarkupData> markups)
            {
                if (markups != null && markups.Count > 0)
                {
                    var aspect = extents.x / extents.y;
                    int res;
                    // The list is copied to an array and pinned only for the native call.
                    using (var markrupsPinned = new PinnedArray<MarkupData>(markups.ToArray()))
                    {
                        res = Lib_ImportMarkups(hDstDoc, dstPageIdx, aspect, markrupsPinned.NativeAddress);
                    }
                    
                    if (res != 0)
                    {
                        UnityDispatcher.BeginInvoke(() => Debug.Log("Export to PDF: Failed to import markups"));
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// State for one destination file: the expected page count, which FailSheet lowers, and the
        /// queue of ready page tasks, which is locked on the queue itself.
        /// </summary>
        private sealed class DocumentExportTasks
        {
            public long totalPagesCount;
            public readonly Queue<SheetExportTask> sheetsQueue = new Queue<SheetExportTask>();
        }

        /// <summary>
        /// Copies a page from an existing vector document and then adds markups. The markup packs
        /// are unpacked on the main thread, where UnpackVector is posted, while the page import
        /// runs on the worker; the two meet at whUnpack.
        /// </summary>
        private sealed class VectorSheetExportTask : SheetExportTask
        {
            private readonly string srcPath;
            private readonly int srcPageIdx;
            private readonly int rotation;
            private readonly List<IVectorPack> markupsPack;

            private readonly List<MarkupData> markups = new List<MarkupData>();
            /// <summary>
            /// Shared by all instances. Do runs on the single worker, one task at a time, so only
            /// one Do waits on it at any moment.
            /// </summary>
            private static readonly AutoResetEvent whUnpack = new AutoResetEvent(false);
            
            
            public VectorSheetExportTask(ralveto.Project.Sheet sheet, int dstPageIdx, string srcPath, int srcPageIdx, List<IVectorPack> markupsPack) : base(sheet, dstPageIdx)
            {
                rotation = sheet.Rotation;
                this.srcPath = srcPath;
                this.srcPageIdx = srcPageIdx;
                this.markupsPack = markupsPack;
            }

            public override bool Do(IntPtr hDstDoc, int dstPageIdx)
            {
                VectorDocumentData.ScopeGuard docDescGuard;
                // The source document, cached or freshly opened, is retained here and released
                // when the using block ends.
                if (VectorDocumentProcessor.Instance.GetDocument(srcPath, out docDescGuard) != OpenResultCode.Success)
                {
                    Debug.Log("Export to PDF: Error while processing source sheet document");
                    return false;
                }

                Vector2 extents;
                using (docDescGuard)
                {
                    var srcDesc = docDescGuard.Data;
                    if (!srcDesc.GetPage(srcPageIdx, out var srcPageGuard) || srcPageGuard == null || !srcPageGuard.IsValid )
                    {
                        Debug.Log("Export to PDF: Error while processing source sheet document");
                        return false;
                    }

                    extents = srcPageGuard.Extents;
                    // Odd rotation values swap width and height; for example, 612 by 792 with
                    // rotation 1 becomes 792 by 612, and the markups are unpacked against the
                    // swapped size.
                    if ((rotation & 1) == 1)
                    {
                        extents.Set(extents.y, extents.x);
                    }

                    // Started before the import, so the main thread unpacks markups while the
                    // worker copies the page.
                    UnpackMarkupsPack(extents);
                    int cnt = 0;
                    int result;
                    using (var utf8ArrayPinned = new PinnedArray<byte>(Encoding.UTF8.GetBytes(srcPath)))
                    {
                        result = Lib_ImportPage(hDstDoc, dstPageIdx, srcDesc.Handle, srcPageGuard.Handle, utf8ArrayPinned.NativeAddress, srcPageIdx, rotation,
                            ref cnt);
                    }
                    
                    // The library reports the index it actually used, and any mismatch with the
                    // requested position counts as a failure.
                    if (result != 0 || dstPageIdx != cnt)
                    {
                        Debug.Log("Export to PDF: something went wrong while importing a vector page");
                        return false;
                    }
                }

                // Blocks the worker until the main thread has filled markups; this wait happens
                // after the using block has released the source document.
                whUnpack.WaitOne();
                return ExportMarkups(hDstDoc, dstPageIdx, extents, markups);
            }

            /// <summary>
            /// Resets the event before posting, so a leftover signal cannot release the wait early.
            /// </summary>
            private void UnpackMarkupsPack(Vector2 extents)
            {
                whUnpack.Reset();
                vim.MainThreadActions.Add(() =>
                {
                    foreach (var p in markupsPack)
                    {
                        markups.AddRange(p.UnpackVector(extents));
                    }

                    whUnpack.Set();
                });
            }
        }

        /// <summary>
        /// Builds a page from raster tiles. Tiles arrive through EnqueueTile from tile request
        /// callbacks in any order, while Do, on the worker, takes them one at a time from a
        /// monitor-guarded queue and stops after exactly totalTilesCount items, empty ones
        /// included. Markups are added after the page is closed.
        /// </summary>
        private sealed class LegacySheetExportTask : SheetExportTask
        {
            private readonly float tileSize;
            private readonly float tileSizeWithoutBorders;
            private readonly float borderSize;
            private readonly int totalTilesCount;
            private readonly List<MarkupData> markups;
            private readonly Vector2 extentsPts;
            /// <summary>
            /// Set after a failure in Do, so later tiles are no longer queued.
            /// </summary>
            private bool stopped = false;
            private readonly Queue<LegacySheetTaskQueueItem> tilesQueue = new Queue<LegacySheetTaskQueueItem>();
            private readonly object queueLocker = new object();

            public LegacySheetExportTask(ralveto.Project.Sheet sheet, int dstPageIdx, int totalTilesCount, float borderSize, float tileSizeWithoutBorders, Vector2 extentsPts, List<MarkupData> markups) : base(sheet, dstPageIdx)
            {
                this.borderSize = borderSize;
                // Each placed tile image carries a border on both sides.
                tileSize = tileSizeWithoutBorders + 2 * borderSize;
                this.tileSizeWithoutBorders = tileSizeWithoutBorders;
                this.totalTilesCount = totalTilesCount;
                this.markups = markups;
                this.extentsPts = extentsPts;
            }

            public override bool Do(IntPtr hDstDoc, int dstPageIdx)
            {
                var hPage = IntPtr.Zero;
                // The page size comes from the tiled image extents in page units.
                var result = Lib_CreatePage(hDstDoc, dstPageIdx, extentsPts.x, extentsPts.y, ref hPage);
                if (result != 0)
                {
                    UnityDispatcher.BeginInvoke(() => Debug.Log("Export to PDF: Failed to create a page"));
                    stopped = true;
                    return false;
                }
                int counter = 0;
                while (counter < totalTilesCount)
                {
                    LegacySheetTaskQueueItem tile;
                    lock (queueLocker)
                    {
                        // Waits on the monitor until EnqueueTile pulses it.
                        while (tilesQueue.Count == 0)
                            Monitor.Wait(queueLocker);
                        tile = tilesQueue.Dequeue();
                    }
                    counter++;
                    // Empty tiles only advance the counter, so the loop still ends after
                    // totalTilesCount items.
                    if(tile.imageFileData != null)
                    {
                        using (var data = new PinnedArray<byte>(tile.imageFileData))
                        {
                            result = Lib_InsertImageIntoPage(hPage, tile.left, tile.top,
                                tileSize, tileSize, data.NativeAddress);
                        }
                        if (result != 0)
                        {
                            UnityDispatcher.BeginInvoke(() => Debug.Log("Export to PDF: Failed to insert image into page"));
                            stopped = true;
                            return false;
                        }
                    }
                }
                // The page is closed after its last tile, and markups are imported against the
                // page extents.
                Lib_CloseExportPage(hPage);
                return ExportMarkups(hDstDoc, dstPageIdx, extentsPts, markups);
            }

            /// <summary>
            /// Turns a grid cell into the tile's top-left page position, pulled back by one border
            /// so the bordered image overlaps its neighbours and its inner part lands on the grid.
            /// Example: inner size 100 and border 2 put column 3 at left 298 with size 104, whose
            /// inner part covers 300 to 400. Missing or empty data becomes a null item that still
            /// counts toward the total.
            /// </summary>
            public void EnqueueTile( byte[] data, int j1, int i1)
            {
                if (stopped) return;

                LegacySheetTaskQueueItem item;
                if (data != null && data.Length > 0)
                {
                    item = new LegacySheetTaskQueueItem()
                    {
                        imageFileData = data,
                        left = j1 * tileSizeWithoutBorders - borderSize,
                        top = i1 * tileSizeWithoutBorders - borderSize,
                    };
                }
                else
                {
                    item = new LegacySheetTaskQueueItem()
                    {
                        imageFileData = null,
                    };
                }
                lock (queueLocker)
                {
                    tilesQueue.Enqueue(item);
                    Monitor.Pulse(queueLocker);
                }
            }
        }

        /// <summary>
        /// Incremented from the worker and from load callbacks and read by Progress, so every
        /// access goes through Interlocked.
        /// </summary>
        private long processedAllSheets;

        /// <summary>
        /// Starts as the number of sheets and grows by one for each sheet that needs a download,
        /// since both the download and the page write advance processedAllSheets.
        /// </summary>
        private readonly int totalSheets;
        /// <summary>
        /// Incremented in each document task's main-thread callback; Finished compares it with
        /// totalDocuments.
        /// </summary>
        private int processedAllDocuments;
        private readonly int totalDocuments;
        /// <summary>
        /// Set by Stop and checked by the worker loop and before a document task starts.
        /// </summary>
        private bool stop;

        private readonly List<ralveto.ProgressAsync> contentRequestProgress = new List<ralveto.ProgressAsync>();
        private readonly Dictionary<string, DocumentExportTasks> tasksByDstPath = new Dictionary<string, DocumentExportTasks>();
        /// <summary>
        /// Shared wake-up for all document tasks: it is signalled when a page task is added, when a
        /// sheet fails, and by Stop.
        /// </summary>
        private readonly EventWaitHandle waitHandle = new AutoResetEvent(false);

        public List<SheetExport.ResultData> FailedOrWarningSheets { get; } = new List<SheetExport.ResultData>();
        public bool Finished => processedAllDocuments == totalDocuments || stop;

        /// <summary>
        /// Example: 10 sheets of which 2 must be downloaded give totalSheets 12, and after 6 steps
        /// Progress is 0.5.
        /// </summary>
        public float Progress => Interlocked.Read(ref processedAllSheets) / (float)totalSheets;

        /// <summary>
        /// Starts the whole export. Destination folders are created, each document's worker task is
        /// queued before its sheets are requested, and sheet loads begin at once; results arrive
        /// through the loader events.
        /// </summary>
        public SheetsToPDFExporter(VectorDocumentProcessor.ExportToPdfData exportData)
        {
            totalSheets = exportData.items.SelectMany(item => item.sheetAndMarkupsList)
                .Count();
            totalDocuments = exportData.items.Count;

            foreach (var item in exportData.items)
            {
                var dstFilePath = item.filePath;
                var dstPath = Path.GetDirectoryName(dstFilePath);
                if (!Directory.Exists(dstPath))
                {
                    Directory.CreateDirectory(dstPath);
                }

                // The file's expected page count starts at its number of sheets.
                int dstPageIndex = item.sheetAndMarkupsList.Count;
                AsyncExportToPDF(dstFilePath, dstPageIndex);
                for (var i = 0; i < item.sheetAndMarkupsList.Count; i++)
                {
                    var sheet = item.sheetAndMarkupsList[i].sheet;
                    var markups = item.sheetAndMarkupsList[i].markups;
                    // Copied so each lambda keeps its own page index.
                    var dstPageIdx = i;
                    
                    // Vector sheets are exported from their source document path; other sheets are
                    // opened as tiled images, and a sheet whose image cannot be opened is failed.
                    Action<string> processSheet = sheet.IsVector()
                        ? path => { ExportSheet(sheet, dstFilePath, dstPageIdx, path, markups); }
                        : path =>
                        {
                            var tiledImage = vim.TiledImage.Open(path);
                            if (tiledImage == null)
                            {
                                FailSheet(sheet, dstFilePath, null);
                                return;
                            }

                            ExportSheet(sheet, dstFilePath, dstPageIdx, tiledImage,
                                markups);
                        };

                    // A sheet whose content is not stored locally gets a progress object, which
                    // makes its download cancellable by Stop and counts it as an extra progress
                    // step.
                    var progress = ((ralveto.Project.Document)sheet).Body.IsLocalExist(ralveto.Project.ContentSubtype.Sheet) ? null
                        : new ralveto.ProgressAsync();
                    if (progress != null)
                    {
                        contentRequestProgress.Add(progress);
                        ++totalSheets;
                    }

                    var cde = sheet.GetCdeType();

                    // Shared end point for every loader outcome. A load result means the file can
                    // be used, with a warning recorded first if there is one; no result fails the
                    // sheet, which lowers the file's expected page count.
                    void ProcessSheet(FileLoadResult? loadResult, string warningOrError)
                    {
                        if (progress != null)
                        {
                            Interlocked.Increment(ref processedAllSheets);
                            contentRequestProgress.Remove(progress);
                        }

                        if (loadResult.HasValue)
                        {
                            if (!string.IsNullOrEmpty(warningOrError))
                            {
                                lock (FailedOrWarningSheets)
                                {
                                    var data = new SheetExport.ResultData(sheet, SheetExport.eResult.WARNING,
                                        warningOrError);
                                    FailedOrWarningSheets.Add(data);
                                }
                            }

                            processSheet(loadResult.Value.path.nn); // path is vector or tiled image - it doesn't really matter
                            return;
                        }

                        FailSheet(sheet, dstFilePath, warningOrError);
                    }

                    // Each loader event maps to ProcessSheet with a warning or error text.
                    // Offline, no access, no login and server errors pass on whatever load result
                    // the loader has, so such a sheet is exported with a warning when a result
                    // exists and failed otherwise.
                    var fileLoader = new loader.EmbeddedDocumentFileLoader<ICdeFileResult>(
                        new SheetDocFileLoader(sheet, progress));

                    fileLoader.OnSuccess += loadRes
                        => ProcessSheet(loadRes, null);

                    fileLoader.OnOffline += (loadP, retry) =>
                        ProcessSheet(loadP, loader.Helper.DownloadFileError_Offline());

                    fileLoader.OnBodyNull += () =>
                        ProcessSheet(null, loader.Helper.SheetError_BodyNull());

                    fileLoader.OnNoAccess += (loadP, retry) =>
                        ProcessSheet(loadP, loader.Helper.DownloadFileError_NoAccess());

                    fileLoader.OnNoLogin += (loadP, retry) =>
                    {
                        string warnOrError = null;
                        // Without a known CDE type, a generic unexpected-error text is used.
                        var n_cde = GeneralHelper.CreateNN(cde);
                        if (n_cde != null)
                            warnOrError = loader.Helper.DownloadFileError_NoLogin(n_cde.Value);
                        else
                            warnOrError = loader.Helper.DownloadFileError_Unexpected(null, "Unknown CDE");
                        ProcessSheet(loadP, warnOrError);
                    };

                    fileLoader.OnServerError += (loadP, retry) =>
                        ProcessSheet(loadP, loader.Helper.DownloadFileError_Server(null));

                    fileLoader.OnUnknownError += reason =>
                        ProcessSheet(null, loader.Helper.DownloadFileError_Unexpected(null, reason));

                    fileLoader.Load();
                }
            }
        }

        /// <summary>
        /// Cancels pending downloads and wakes the document tasks so they see stop; Finished is
        /// true from this point on.
        /// </summary>
        public void Stop()
        {
            stop = true;
            contentRequestProgress.ForEach(pr => pr.CancelRequest());
            waitHandle.Set();
        }

        /// <summary>
        /// Records an error and lowers the file's expected page count, so its worker loop can
        /// finish without waiting for this page.
        /// </summary>
        private void FailSheet(ralveto.Project.Sheet sheet, string dstFilePath, string text)
        {
            lock (FailedOrWarningSheets)
            {
                var data = new SheetExport.ResultData(sheet, SheetExport.eResult.ERROR, text);
                FailedOrWarningSheets.Add(data);
            }

            if(tasksByDstPath.TryGetValue(dstFilePath, out DocumentExportTasks tasks))
            {
                Interlocked.Decrement(ref tasks.totalPagesCount);
                waitHandle.Set();
            }
            else
                Debug.LogError("Export to PDF FailSheet: No DocumentExportTasks found!");
        }


        /// <summary>
        /// Vector sheets use the sheet's own page number as the source page.
        /// </summary>
        void ExportSheet(ralveto.Project.Sheet sheet, string dstFilePath, int dstPageIdx, string srcPath, List<IVectorPack> markupsPack)
        {
            SheetExportTask sheetExportTask = new VectorSheetExportTask(sheet, dstPageIdx, srcPath, sheet.PageNumber, markupsPack);
            AddTask(dstFilePath, sheetExportTask);
        }

        /// <summary>
        /// Converts tile metrics from pixels into page units by dividing by size.x / 0.75, uses the
        /// grid of mip 0, and unpacks markups on the calling thread. It then queues the page task
        /// and requests every tile, each of which goes straight into the task's queue when it
        /// arrives.
        /// </summary>
        void ExportSheet(ralveto.Project.Sheet sheet, string dstFilePath, int dstPageIdx, vim.TiledImage tiledImage, List<IVectorPack> markupsPack)
        {
            var size = SheetsHelper.GetExtents(tiledImage);
            var pdfMetersW = size.x / 0.75f;
            var tileSizeWithoutBordersUnits = tiledImage.tileSize / pdfMetersW;
            var borderSizeUnits = tiledImage.borderSize / pdfMetersW;

            var mip = tiledImage.mip[0];

            var tilesPerRow = mip.row[0].tileId.Count;
            var tilesPerColumn = mip.row.Count;
            // Row 0's length is used for every row of the grid.
            var totalTilesCount = tilesPerRow * tilesPerColumn;

            var markups = new List<MarkupData>();
            foreach (var mItem in markupsPack)
            {
                markups.AddRange(mItem.UnpackVector(size));
            }

            var sheetExportTask = new LegacySheetExportTask(sheet, dstPageIdx, totalTilesCount, borderSizeUnits, tileSizeWithoutBordersUnits, size, markups);
            AddTask(dstFilePath, sheetExportTask);

            // Counts delivered tiles; the image is closed once the last one arrives.
            int counter = 0;

            for (var row = 0; row < tilesPerColumn; row++)
            {
                for (var column = 0; column < tilesPerRow; column++)
                {
                    var j1 = column;
                    var i1 = row;
                    var id = mip.row[row].tileId[column];
                    tiledImage.RequestSheetTile(id, stream =>
                    {
                        sheetExportTask.EnqueueTile(stream, j1, i1);
                        // wait for all tiles, and then close sheet
                        if (++counter == totalTilesCount)
                        {
                            tiledImage.Close(false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// One worker task per destination file. It loops until it has handled as many page tasks
        /// as the file still expects and sleeps on waitHandle while the queue is empty, so
        /// FailSheet lowering the count can end the loop. Pages are written in DstPageIdx order
        /// whatever order they arrive in. The file is saved only when the export was not stopped
        /// and at least one page succeeded.
        /// </summary>
        void AsyncExportToPDF(string dstPath, int totalDocumentPagesCount)
        {
            var tasks = new DocumentExportTasks { totalPagesCount = totalDocumentPagesCount };
            tasksByDstPath.Add(dstPath, tasks);

            VectorDocumentProcessor.Instance.threadAddTask(() =>
            {
                var totalPagesToProcess = Interlocked.Read(ref tasks.totalPagesCount);
                // Nothing to write: the file is skipped, but the callback still counts the
                // document as processed.
                if (stop || totalPagesToProcess == 0)
                {
                    return;
                }

                var handle = IntPtr.Zero;
                var result = Lib_CreateDocument(ref handle);
                if (result != 0)
                {
                    UnityDispatcher.BeginInvoke(() => Debug.Log("Export to PDF: Failed to create document"));
                    return;
                }

                bool completedSuccessfully = false;
                int count = 0;
                // Sorted list of the DstPageIdx values placed so far.
                var src = new List<int>((int) totalPagesToProcess);
                var sheets = new List<ralveto.Project.Sheet>((int)totalPagesToProcess);
                while (count < Interlocked.Read(ref tasks.totalPagesCount))
                {
                    if (stop)
                    {
                        break;
                    }

                    SheetExportTask item = null;
                    lock (tasks.sheetsQueue)
                    {
                        if (tasks.sheetsQueue.Count > 0)
                            item = tasks.sheetsQueue.Dequeue();
                    }

                    if (item != null)
                    {
                        // An index is not present yet, so BinarySearch returns the complement of
                        // its insertion point. Example: arrivals 2, 0, 1 get positions 0, 0 and 1
                        // and build [0, 1, 2], so each page is inserted before pages with larger
                        // indices.
                        var index = src.BinarySearch(item.DstPageIdx);
                        var pos = ~index;
                        src.Insert(pos, item.DstPageIdx);
                        if (item.Do(handle, pos))
                        {
                            completedSuccessfully = true;
                            sheets.Add(item.Sheet);
                        }
                        else
                        {
                            var data = new SheetExport.ResultData(item.Sheet, SheetExport.eResult.ERROR, "failed page:" + pos);
                            lock (FailedOrWarningSheets)
                            {
                                FailedOrWarningSheets.Add(data);
                            }
                        }

                        // Failed pages count too, so a failure does not leave the loop waiting.
                        count++;
                        Interlocked.Increment(ref processedAllSheets);
                    }
                    else
                    {
                        // Any waitHandle signal makes the loop re-check the queue and the count,
                        // so a signal meant for another file costs only one extra turn.
                        waitHandle.WaitOne();
                    }
                }
                    
                // Non-short-circuit &; both operands are plain bools.
                if (!stop & completedSuccessfully)
                {
                    using (var arr = new PinnedArray<byte>(Encoding.UTF8.GetBytes(dstPath)))
                        result = Lib_SaveDocument(handle, arr.NativeAddress);
                    // A failed save marks every page that was written into this file as failed.
                    if (result != 0)
                    {
                        lock (FailedOrWarningSheets)
                        {
                            foreach (var sheet in sheets)
                            {
                                var data = new SheetExport.ResultData(sheet, SheetExport.eResult.ERROR, "Failed to save document");
                                FailedOrWarningSheets.Add(data);
                            }
                        }
                        UnityDispatcher.BeginInvoke(() => Debug.Log("Export to PDF: Failed to save document"));
                    }
                }
                // The native document is closed whether or not it was saved.
                Lib_CloseDocument(handle);
            }, () =>
            {
                // Main-thread callback: page tasks still queued, for example after a stop, are
                // reported as errors before the document is counted.
                lock (FailedOrWarningSheets)
                {
                    foreach (var sheet in tasks.sheetsQueue.Select(item => item.Sheet))
                    {
                        var data = new SheetExport.ResultData(sheet, SheetExport.eResult.ERROR, "Unexpected Error x04816");
                        FailedOrWarningSheets.Add(data);
                    }
                }
                ++processedAllDocuments;
            });
        }

        /// <summary>
        /// Queues a ready page task for its file and wakes the document tasks.
        /// </summary>
        private void AddTask(string dstPath, SheetExportTask task)
        {
            if (tasksByDstPath.TryGetValue(dstPath, out DocumentExportTasks tasks))
            {
                lock (tasks.sheetsQueue)
                {
                    tasks.sheetsQueue.Enqueue(task);
                    waitHandle.Set();
                }
            }
            else
            {
                Debug.LogError("Export to PDF AddTask: No DocumentExportTasks found!");
            }
        }
    }

    /// <summary>
    /// Polls the exporter, reporting progress between short delays. Once the token is cancelled,
    /// Stop is called, which makes Finished true and ends the loop. Returns the collected warnings
    /// and errors.
    /// </summary>
    public async System.Threading.Tasks.Task<List<SheetExport.ResultData>> AsyncExportToPDF_TaskBased(CancellationToken token, vim.AppOp.IInteractableProgressReporter reporter, VectorDocumentProcessor.ExportToPdfData exportData)
    {
        reporter.Report(new vim.AppOp.ProgressReporterCmd().OperationName(UserText.GetLocalizedString("processing")));
        reporter.Report(new vim.AppOp.ProgressReporterCmd().Information(string.Empty));
        var exporter = new SheetsToPDFExporter(exportData);
        while (exporter.Finished == false)
        {
            if(!token.IsCancellationRequested)
            {
                reporter.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(exporter.Progress));
                await System.Threading.Tasks.Task.Delay(1);
            }
            else 
                exporter.Stop();
        }
        
        return exporter.FailedOrWarningSheets;
    }
    
    /// <summary>
    /// The same export driven as a coroutine: it yields progress each step and calls Stop once
    /// breakProcessAct returns true; the callback gets the warnings and errors.
    /// </summary>
    public IEnumerable<float> AsyncExportToPDF(ExportToPdfData exportData, Action<List<SheetExport.ResultData>> callback, Func<bool> breakProcessAct)
    {
        var exporter = new SheetsToPDFExporter(exportData);
        while (exporter.Finished == false)
        {
            if (breakProcessAct()) exporter.Stop();
            yield return exporter.Progress;
        }
        callback(exporter.FailedOrWarningSheets);
    }
    #region sheet screenshot
    /// <summary>
    /// Offset and Zoom place the page inside an ImageWidth by ImageHeight image; SnapshotWidth by
    /// SnapshotHeight is the size of the second, preview image.
    /// </summary>
    public struct SheetScreenshotParams
    {
        public Vector2 Offset;
        public float Zoom;
        public MarkupData[] Markups;
        public int ImageWidth;
        public int ImageHeight;
        public int SnapshotWidth;
        public int SnapshotHeight;
    }

    /// <summary>
    /// Passed by pinned address to the PNG render calls. buffer and previewBuffer are allocated at
    /// raw RGBA size, 4 bytes per pixel, and the encoded lengths come back through separate ref
    /// arguments.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RenderToPngParams
    {
        public IntPtr page;
        public int x;
        public int y;
        public float zoom;
        public int rotation;
        public MarkupData[] markups;
        
        public int imageWidth;
        public int imageHeight;
        public int previewWidth;
        public int previewHeight;
        
        public byte[] buffer;
        public byte[] previewBuffer;
    }


    /// <summary>
    /// Vector sheets render from the document page with the sheet's rotation; other sheets render
    /// from their tiled image.
    /// </summary>
    public void AsyncCreateScreenshot(ralveto.Project.Sheet sheet, string path, SheetScreenshotParams scrshotParams, Action<SnapshotAndPreview> callback)
    {
        if (sheet.IsVector())
            AsyncCreateScreenshot(path, sheet.PageNumber, scrshotParams, sheet.Rotation, callback);
        else
            AsyncCreateScreenshot(sheet, vim.TiledImage.Open(path), scrshotParams, callback);
    }
    
    /// <summary>
    /// On the worker it opens the document and the page through the cache, allocates RGBA-sized
    /// buffers and lets the native call render and encode both images in place; only the first len
    /// and lenP bytes are copied out. Example: 1920 by 1080 needs 8,294,400 bytes before encoding.
    /// If the document or the page cannot be opened, the callback still runs with null data.
    /// </summary>
    private void AsyncCreateScreenshot(string path, int pageIdx, SheetScreenshotParams scrshotParams, int rotation, Action<SnapshotAndPreview> callback)
    {
        byte[] pngData = null;
        byte[] pngPreviewData = null;
        threadAddTask(() => {
            if(GetDocument(path, out VectorDocumentData.ScopeGuard docDescG)!=OpenResultCode.Success) return;
            int res;
            int len = 0, lenP = 0;
            byte[] pngDataTmp, pngPreviewDataTmp;
            using (docDescG)
            {
                if (!docDescG.Data.GetPage(pageIdx, out var pageDescG)) return;

                pngDataTmp = new byte[scrshotParams.ImageWidth * scrshotParams.ImageHeight * 4];
                pngPreviewDataTmp = new byte[scrshotParams.SnapshotWidth * scrshotParams.SnapshotHeight * 4];
                
                var parameters = new RenderToPngParams
                {
                    page = pageDescG.Handle,
                    x = (int)scrshotParams.Offset.x,
                    y = (int)scrshotParams.Offset.y,
                    zoom = scrshotParams.Zoom,
                    rotation = rotation,
                    markups = scrshotParams.Markups,
                    imageWidth = scrshotParams.ImageWidth,
                    imageHeight = scrshotParams.ImageHeight,
                    previewWidth = scrshotParams.SnapshotWidth,
                    previewHeight = scrshotParams.SnapshotHeight,
                    buffer = pngDataTmp,
                    previewBuffer = pngPreviewDataTmp,
                };
                using (var pinnedParams = new Pinned<RenderToPngParams>(parameters))
                {
                    res = Lib_RenderToPngWithPreview(pinnedParams.NativeAddress, ref len, ref lenP);
                }
            }

            // A non-zero result is only logged; the copies below still use the lengths that came
            // back.
            if (res != 0)
            {
                UnityDispatcher.BeginInvoke(()=>
                    Debug.LogWarningFormat("Render to PNG with preview returned error {0}", res));
            }

            pngData = new byte[len];
            Array.Copy(pngDataTmp, pngData, len);
            pngPreviewData = new byte[lenP];
            Array.Copy(pngPreviewDataTmp, pngPreviewData, lenP);
        }, () => {
            callback(new SnapshotAndPreview(pngData, pngPreviewData, false));
        });
    }

    /// <summary>
    /// State shared between the tile load callbacks and RenderTilesToTexture: tasks fills in load
    /// order, loadedCounter counts arrivals, and parameters carries the markup and size data on to
    /// the worker.
    /// </summary>
    private sealed class DrawTileTasks
    {
        public struct Task
        {
            public Rect srcRect;
            public Rect dstRect;
            public ITextureObject tex;
            public string tileId;
        }

        public Task[] tasks;
        public RenderToPngParams parameters;
        public float pageWidth;
        public float pageHeight;
        public int loadedCounter;
        public string sheetGuid;
    }

    /// <summary>
    /// Maps the visible part of a tiled image onto the snapshot and requests only the tiles it
    /// touches. The image is fitted to the snapshot and then zoomed: a 4000 by 3000 image in an 800
    /// by 800 snapshot at zoom 1 gives scaleFactor 0.2, a scaled size of 800 by 600 and a
    /// destination offset of 0, 100. The same visible window is then expressed in source pixels,
    /// and in tile units, to pick rows and columns.
    /// </summary>
    private void AsyncCreateScreenshot(ralveto.Project.Sheet sheet, vim.TiledImage tiles, SheetScreenshotParams scrshotParams, Action<SnapshotAndPreview> callback)
    {
        var sheetGuid = sheet.sheet.guid;
        var tilesWidth = tiles.width;
        var tilesHeight = tiles.height;

        var snapW = scrshotParams.ImageWidth;
        var snapH = scrshotParams.ImageHeight;
        
        var scaleFactor = Math.Min((float) snapW / tilesWidth, (float) snapH / tilesHeight) * scrshotParams.Zoom;
        var scaledW = tilesWidth * scaleFactor;
        var scaledH = tilesHeight * scaleFactor;
        var leftDst = (snapW - scaledW) / 2f + scrshotParams.Offset.x;
        var topDst = (snapH - scaledH) / 2f - scrshotParams.Offset.y; // y is inverted because we got offset based on bottom-up Cartesian coord system

        // Visible window in source pixels; in the example above it is 4000 by 4000, starting 500
        // pixels above the image top.
        var offScrW = (float)snapW / scaleFactor;
        var offScrH = (float)snapH / scaleFactor;
        var offScrLeftSnap = (tilesWidth - offScrW) / 2f - scrshotParams.Offset.x / scaleFactor;
        // Subtracting the negated offset adds Offset.y / scaleFactor, matching the inverted y of
        // topDst.
        var offScrTopSnap = (tilesHeight - offScrH) / 2f - -scrshotParams.Offset.y / scaleFactor;
        var offScrRightSnap = offScrLeftSnap + offScrW;
        var offScrBottomSnap = offScrTopSnap + offScrH;

        // Smaller scales pick coarser mips, capped at 2: scale 1 gives (int)1 / 2 = 0, scale 0.5
        // gives 2 / 2 = 1, and scale 0.2 gives 5 / 2 = 2.
        int mipIdx = Math.Min((int)(1f / scaleFactor) / 2, 2);
        // currently selected mip
        var multiplier = 1 << mipIdx;
        var mip = tiles.mip[mipIdx];
        // take border size from source sheet
        var tileSize = tiles.tileSize;
        var tileSizeWithBorders = tiles.tileSize + 2 * tiles.borderSize;
        // Border as a fraction of a bordered tile; for example, tileSize 256 and border 2 give 2 /
        // 260, about 0.0077. brdRightBB is the matching far edge.
        var borderSize = (float)tiles.borderSize / tileSizeWithBorders;
        var brdRightBB = 1f - borderSize;

        // sheet can contains different marking in the regions we do not need
        // so @offscreen area@ should be shifted relative to our visible region according to tile metric taken in account
        var tileWorldScale = multiplier * tileSize; 
        // The window edges now count tiles of this mip; for example, mip 2 with tileSize 256 makes
        // one unit 1024 source pixels.
        offScrTopSnap /= tileWorldScale;
        offScrBottomSnap /= tileWorldScale;
        offScrLeftSnap /= tileWorldScale;
        offScrRightSnap /= tileWorldScale;

        var srcRows = mip.row;
        // First row and column the window touches, and one past the last, clamped to the grid.
        var rowFromOffset = Math.Max((int) offScrTopSnap, 0);
        var rowUntilOffset = Math.Min((int)offScrBottomSnap + 1, srcRows.Count);
        var colFromOffset = Math.Max((int)offScrLeftSnap, 0);
        var colUntilOffset = Math.Min((int)offScrRightSnap + 1, srcRows[0].tileId.Count);

        // Right and bottom edges are clipped to the image, so the source rects stop at its last
        // pixel.
        offScrRightSnap = Math.Min(offScrRightSnap, tilesWidth / tileWorldScale);
        offScrBottomSnap = Math.Min(offScrBottomSnap, tilesHeight / tileWorldScale);
        
        // Destination pixels covered by one tile of this mip.
        var worldScale = tileWorldScale * scaleFactor;

        int totalTilesToBeRendered = (rowUntilOffset - rowFromOffset)
                                     * (colUntilOffset - colFromOffset);
        // Registers this processor as a texture cache owner; RenderTilesToTexture gives every tile
        // taken back with UnuseTile.
        int cacheOwnerId = LSingleton<LegacyTilesTextureCache>.Instance.RegisterOwner(GetHashCode());
        // No page handle: the tiles are drawn on the GPU, and the worker later only adds markups
        // and encodes.
        var parameters = new RenderToPngParams
        {
            page = IntPtr.Zero,
            x = (int) scrshotParams.Offset.x,
            y = (int) scrshotParams.Offset.y,
            zoom = scrshotParams.Zoom,
            rotation = 0,
            markups = scrshotParams.Markups,
            imageWidth = snapW,
            imageHeight = snapH,
            previewWidth = scrshotParams.SnapshotWidth,
            previewHeight = scrshotParams.SnapshotHeight,
        };

        var dtt = new DrawTileTasks
            {
                tasks = new DrawTileTasks.Task[totalTilesToBeRendered],
                parameters = parameters,
                pageWidth = tilesWidth,
                pageHeight = tilesHeight,
                sheetGuid = sheetGuid
            };
        
        // render 1:1
        for (int i = rowFromOffset; i < rowUntilOffset; i++)
        {
            var row = srcRows[i];
            for (int j = colFromOffset; j < colUntilOffset; j++)
            {
                // Source rect in tile-relative units, kept inside the border on both sides.
                var leftSrc = Math.Max(borderSize, offScrLeftSnap - j);
                var topSrc = Math.Max(borderSize, offScrTopSnap - i);
                var widthSrc = Math.Min(offScrRightSnap - j, brdRightBB) - leftSrc;
                var heightSrc = Math.Min(offScrBottomSnap - i, brdRightBB) - topSrc;

                // Destination rect of this tile, clipped to the snapshot and to the scaled image.
                var localLeftD = j * worldScale;
                var localTopD = i * worldScale;
                var leftDst1 = Math.Max(0, leftDst + localLeftD);
                var topDst1 = Math.Max(0, topDst + localTopD);
                var widthDst = Math.Min(leftDst + Math.Min(localLeftD + worldScale, scaledW), snapW) - leftDst1;
                var heightDst = Math.Min(topDst + Math.Min(localTopD + worldScale, scaledH), snapH) - topDst1;
                var id = row.tileId[j];
                // Tiles may arrive in any order, so each takes the next free slot; the last one to
                // arrive closes the tiled image.
                Action<ITextureObject> onLoaded = texture =>
                {
                    // Both rects are flipped vertically with negative heights to match the
                    // bottom-up projection used when drawing.
                    dtt.tasks[dtt.loadedCounter++] = new DrawTileTasks.Task
                    {
                        dstRect = new Rect(leftDst1, snapH - topDst1, widthDst, -heightDst),
                        srcRect = new Rect(leftSrc, topSrc + heightSrc, widthSrc, -heightSrc),
                        tex = texture,
                        tileId = id,
                    };
                    if(dtt.loadedCounter == totalTilesToBeRendered)
                    {
                        tiles.Close(false);
                    }
                };
                LSingleton<LegacyTilesTextureCache>.Instance.GetTexture(tiles, sheetGuid, id, cacheOwnerId, onLoaded);
            }
        }

        // Drawing waits in a coroutine until every requested tile has arrived.
        Singleton<AppEntryPointBase>.Instance.StartCoroutine(RenderTilesToTexture(dtt, callback, cacheOwnerId));
    }

    /// <summary>
    /// On the main thread it waits for all tiles, draws them into a temporary render texture in one
    /// pass, reads the result back into screenShotTex and gives the tiles back. The raw RGBA pixels
    /// then go to the worker, which draws markups over them with conversion to BGRA, builds the
    /// preview and encodes both as PNG for the callback. With zero tiles it goes on at once with a
    /// plain background.
    /// </summary>
    private System.Collections.IEnumerator RenderTilesToTexture(DrawTileTasks drawTileTasks, Action<SnapshotAndPreview> callback, int cacheOwnerId)
    {
        while (drawTileTasks.loadedCounter < drawTileTasks.tasks.Length)
        {
            yield return new WaitForEndOfFrame();
        }
        var parameters = drawTileTasks.parameters;
        var snapW = parameters.imageWidth; 
        var snapH = parameters.imageHeight;
        // render all tiles in a single batch
        var rt = TextureHelper.GetRenderTexture("VectorDocumentProcessor RenderTilesToTexture", true, snapW, snapH, 0, RenderTextureFormat.ARGB32);
        // The previous render target is restored after the readback.
        var currentRt = RenderTexture.active;
        RenderTexture.active = rt;
        
        // Orthographic projection in snapshot pixels with the origin at the bottom left, matching
        // the flipped rects.
        var mat4 = Matrix4x4.Ortho(0, snapW, 0, snapH, -1, 1);
        GL.LoadIdentity();
        GL.LoadProjectionMatrix(mat4);
        GL.Clear(false, true, SheetsHelper.SheetBackgroundColor);
        foreach (var task in drawTileTasks.tasks)
        {
            // A tile whose texture did not load is skipped, which leaves the background colour
            // there.
            if (task.tex!=null)
                Graphics.DrawTexture(task.dstRect, task.tex.texture, task.srcRect, 0, 0, 0, 0);
        }
        foreach (var task in drawTileTasks.tasks)
        {
            task.tex?.Dispose();
            LSingleton<LegacyTilesTextureCache>.Instance.UnuseTile(drawTileTasks.sheetGuid, 0, cacheOwnerId, task.tileId);
        }
        
        if (screenShotTex == null || screenShotTex.width != snapW || screenShotTex.height != snapH)
        {
            screenShotTex = TextureHelper.CreateEmpty("VecDocProcessor", snapW, snapH, TextureFormat.RGBA32, false, true, false);
        }
        // read backbuffer and return it to callback
        screenShotTex.ReadPixels(new Rect(0f, 0f, snapW, snapH), 0, 0, false);

        RenderTexture.active = currentRt;
        rt.DiscardContents();
        TextureHelper.ReleaseRenderTexture(rt);

        var pageWidth = drawTileTasks.pageWidth;
        var pageHeight = drawTileTasks.pageHeight;
        // parameters is a struct copy, but the arrays it refers to are shared, so native writes
        // into buffer and previewBuffer are visible when copying out.
        parameters.buffer = screenShotTex.GetRawTextureData();
        parameters.previewBuffer = new byte[parameters.previewWidth * parameters.previewHeight * 4];

        byte[] pngData = null;
        byte[] pngPreviewData = null;
        threadAddTask(() =>
        {
            int len = 0, lenP = 0;
            using(var p = new Pinned<RenderToPngParams>(parameters))
            {
                Lib_RenderMarkupsToBuffer(p.NativeAddress, pageWidth, pageHeight, true);
                Lib_MakePreviewAndEncodeToPNG(p.NativeAddress, ref len, ref lenP);
            }
            pngData = new byte[len];
            Array.Copy(parameters.buffer, pngData, len);
            pngPreviewData = new byte[lenP];
            Array.Copy(parameters.previewBuffer, pngPreviewData, lenP);
        }, () => {
            callback(new SnapshotAndPreview(pngData, pngPreviewData, false));
        });
    }
    #endregion
    /// <summary>
    /// Shared scratch buffer for ConvertRTL; it grows when a longer string arrives and never
    /// shrinks.
    /// </summary>
    private static byte[] BufferForRTL = new byte[1024];
#region Helpers

    /// <summary>
    /// Destroys a markup page on the worker, after any tasks already ahead of it in the queue.
    /// </summary>
    public void AsyncDestroyMarkupPage(IntPtr page)
    {
        threadAddTask(() =>
        {
            DoDestroyMarkupPage(page);
        });
    }

    /// <summary>
    /// Each shape property converts its SVG on first use and returns the cached native path
    /// afterwards.
    /// </summary>
    public Shape ClashShape => GetShape(svgClash);

    public Shape ClashBackgroundShape => GetShape(svgClashBackground);

    public Shape PinBackgroundShape => GetShape(svgPinBackground);

    public Shape Pin2dShape => GetShape(svgPin2d);

    public Shape Pin3dShape => GetShape(svgPin3d);

    public Shape QrEvvirelIcon => GetShape(svgQrEvvirelIcon);
    
    public Shape EvvirelPdfHeaderLogo => GetShape(svgEvvirelPdfHeaderLogo);

    /// <summary>
    /// The lock lets shape properties be read from any thread; on a miss the native path is built
    /// while the lock is held.
    /// </summary>
    private Shape GetShape(string svgDocumentString)
    {
        Shape result;
        lock (shapes)
        {
            if (!shapes.TryGetValue(svgDocumentString, out result))
            {
                result = new Shape(svgDocumentString);
                shapes.Add(svgDocumentString, result);
            }
        }
        return result;
    }

    /// <summary>
    /// Runs in Cleanup on the worker before Lib_Deinit, so the native paths are destroyed while the
    /// library is still initialized.
    /// </summary>
    private void DisposeShapes()
    {
        lock (shapes)
        {
            foreach (var kv in shapes)
            {
                kv.Value.Dispose();
            }
            shapes.Clear();
        }
    }

    /// <summary>
    /// Owns one native path built from SVG text. Dispose destroys it and suppresses the finalizer;
    /// otherwise the finalizer destroys it.
    /// </summary>
    public class Shape : IDisposable
    {
        public PathObject Desc { get; private set; }

        public Shape(string svgDocumentString)
        {
            var pathObject = new PathObject();
            using (var p = new PinnedArray<byte>(Encoding.UTF8.GetBytes(svgDocumentString)))
            {
                Lib_CreatePDFPathFromSVG(p.NativeAddress, ref pathObject);
            }
            Desc = pathObject;
        }

        protected virtual void Dispose(bool disposing)
        {
            Lib_DestroyPDFPath(Desc.hPdfPathObject);
        }

        ~Shape()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region Task System

    /// <summary>
    /// A unit of worker work: work runs on the worker thread, and callback, if any, is then posted
    /// to the main thread. order sets the place in the queue: Markups before Default before
    /// OverlayTiles.
    /// </summary>
    public class Task
    {
        public enum Order
        {
            Markups,
            Default,
            OverlayTiles
        }

        public readonly Action work;
        public readonly Action callback;
        public readonly Order order;

        public Task(Action work, Action callback = null, Order order = Order.Default)
        {
            this.work = work;
            this.callback = callback;
            this.order = order;
        }
    }

    public Thread Thread => thread;

    /// <summary>
    /// Given to Lib_Init as the native library's clock, in milliseconds from Environment.TickCount.
    /// </summary>
    public static int GetClockTick()
    {
        return Environment.TickCount;
    }
    
    /// <summary>
    /// OverlayTiles tasks run only while the 3D view is active; other orders can always run.
    /// </summary>
    private bool ShouldProcessTaskWithRenderOrder(Task.Order priority)
    {
        return priority < Task.Order.OverlayTiles || Is3DViewActive;
    }

    /// <summary>
    /// Debug listing of queued tasks with the object each delegate belongs to and its order.
    /// </summary>
    private void DumpTasks()
    {
        StringBuilder sb = new StringBuilder("Dump Tasks:\n");
        foreach (Task task in tasksList)
        {
            sb.AppendLine($"task: {task.work.Target} priority: {task.order}");
        }
        Debug.Log(sb);
    }

    /// <summary>
    /// Does nothing before Open or after Close, so such work and its callback are dropped. The new
    /// task goes after the last queued task whose order is not higher, which keeps the list sorted
    /// and FIFO among equal orders. Example: with Markups, Default, OverlayTiles queued, a new
    /// Default task lands between Default and OverlayTiles, and a new Markups task lands right
    /// after the first Markups.
    /// </summary>
    public void threadAddTask(Action func, Action callback = null, Task.Order order = Task.Order.Default)
    {
        if (_instance == null || !bLibInitialized) return;
        Task task = new Task(func, callback, order);
        lock (tasksList) {
            var curr = tasksList.Last;
            // Walks back from the tail past every task with a higher order.
            for (; curr != null && order < curr.Value.order; curr = curr.Previous);
            if (curr != null)
            {
                tasksList.AddAfter(curr, task);
            }
            else
            {
                // No queued task has an equal or lower order, so the new one goes to the front.
                tasksList.AddFirst(task);
            }
        }
        threadNewTaskEvent.Set();
    }

    /// <summary>
    /// One worker step: it runs the head task if its order may run now, otherwise it sleeps until
    /// the next enqueue or stop. An exception in work is logged and the callback is not posted.
    /// Because the list is sorted, a held OverlayTiles head means only such tasks remain.
    /// </summary>
    private void threadStep()
    {
        try
        {
            LinkedListNode<Task> item = null;
            lock (tasksList)
            {
                if (tasksList.Count > 0)
                {
                    var curr = tasksList.First;
                    if (ShouldProcessTaskWithRenderOrder(curr.Value.order))
                    {
                        item = curr;
                        tasksList.RemoveFirst();
                    }
                }
            }
            if (item != null)
            {
                Task task = item.Value;
                // Runs outside the lock, so other threads can queue while work runs.
                task.work();
                if (task.callback != null)
                {
                    vim.MainThreadActions.Add(task.callback);
                }
            } else
            {
                threadNewTaskEvent.WaitOne();
            }
        } catch (Exception e)
        {
            Debug.Log($"VectorDocumentProcessor thread: {e}");
        }
    }

    /// <summary>
    /// Static delegate instances given to Lib_Init; keeping them in static fields keeps them
    /// reachable for as long as native code may call them.
    /// </summary>
    private static readonly GetClockTickDelegate getClockTickDelegate = GetClockTick;
    private static readonly ConvertRTLDelegate convertRTLDelegate = ConvertRTL;
    private static readonly LogFuncDelegate logDelegate = Log;

    /// <summary>
    /// Runs on the worker thread, at the start of threadLoop.
    /// </summary>
    private void Init()
    {
        Lib_Init(SheetThumbWidth, SheetThumbHeight, getClockTickDelegate, convertRTLDelegate, logDelegate);
    }

    private void Cleanup()
    {
        DisposeShapes();
        Lib_Deinit();
    }

    /// <summary>
    /// Worker body: native init, steps until isThreadRunning drops, native cleanup, then nulling
    /// thread, which is what threadStop waits for.
    /// </summary>
    private void threadLoop()
    {
        LogAfterAppStarts.Log("Started VDP threadLoop");
        Init();
        while (isThreadRunning)
        {
            threadStep();
        }
        Cleanup();
        thread = null;
    }

    /// <summary>
    /// A background thread, so it does not keep the process alive on exit.
    /// </summary>
    private void threadStart()
    {
        thread = new Thread(threadLoop);
        isThreadRunning = true;
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Wakes the worker so it sees the cleared flag, polls every 100 ms until threadLoop has
    /// finished its cleanup, and only then closes the event.
    /// </summary>
    private void threadStop()
    {
        if (isThreadRunning == false)
            return;
        isThreadRunning = false;
        threadNewTaskEvent.Set();
        while (thread != null)
            Thread.Sleep(100);
        threadNewTaskEvent.Close();
    }

    /// <summary>
    /// Map with least recently used order: the linked list runs from the least recent entry at
    /// First to the most recent at Last, and the dictionary points each key at its node.
    /// TryGetValue refreshes an entry; Add, ContainsKey and Remove do not.
    /// </summary>
    public class DictionaryLRU<TKey, TValue>
    {
        private int _capacity;
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _values = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _dict
            = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public DictionaryLRU(int capacity)
        {
            Capacity = capacity;
        }

        public int Count => _values.Count;

        /// <summary>
        /// Shrinking evicts from the least recent end until the count fits; zero or a negative
        /// value throws.
        /// </summary>
        public int Capacity
        {
            get => _capacity;
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Capacity cannot be less or equal 0");
                _capacity = value;
                if (value < _values.Count)
                {
                    int itemsToRemove = _values.Count - value;
                    for (int i = 0; i < itemsToRemove; i++)
                    {
                        var node = _values.First;
                        _dict.Remove(node.Value.Key);
                        _values.Remove(node);
                    }
                }
            }
        }

        public bool ContainsKey(TKey key) => _dict.ContainsKey(key);

        /// <summary>
        /// A hit moves the node to the most recent end; for example, with A, B, C stored, reading A
        /// leaves B, C, A, so B is the next to go.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_dict.TryGetValue(key, out var node))
            {
                value = node.Value.Value;
                if (_values.Last != node)
                {
                    _values.Remove(node);
                    _values.AddLast(node);
                }
                return true;
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// An existing key is left untouched, value and position unchanged. At capacity the least
        /// recent entry is dropped first without returning its value, so values that need disposal
        /// should be taken out with RemoveLRUItem beforehand, as Cache does.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (_dict.ContainsKey(key))
                return;

            if (_values.Count == _capacity)
            {
                var first = _values.First;
                _dict.Remove(first.Value.Key);
                _values.Remove(first);
            }

            var node = _values.AddLast(new KeyValuePair<TKey, TValue>(key, value));
            _dict.Add(key, node);
        }

        public bool Remove(TKey key, out TValue value)
        {
            if (_dict.TryGetValue(key, out var node))
            {
                value = node.Value.Value;
                _values.Remove(node);
                _dict.Remove(key);
                return true;
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Removes and returns the least recent entry, so the caller can dispose it.
        /// </summary>
        public bool RemoveLRUItem(out TValue value)
        {
            if (_values.Count > 0)
            {
                var node = _values.First;
                _values.Remove(node);
                var pair = node.Value;
                _dict.Remove(pair.Key);
                value = pair.Value;
                return true;
            }

            value = default(TValue);
            return false;
        }

        public void Clear()
        {
            _values.Clear();
            _dict.Clear();
        }

        /// <summary>
        /// Least recent first.
        /// </summary>
        public IEnumerable<TValue> Values
        {
            get
            {
                foreach (var pair in _values)
                {
                    yield return pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// Three tiers of opened documents that share native handles. Active documents are in use by
    /// callers and counted with Retain. Dropped ones move to a small recently used list and can be
    /// reactivated. Ones pushed out of that list, or cleared with the project, wait in a dispose
    /// list and are disposed on the worker unless reclaimed first. Lookups check the tiers in that
    /// order.
    /// </summary>
    public class Cache
    {
        private readonly DictionaryLRU<string, VectorDocumentData> _recentlyUsedDocs;
        private readonly Dictionary<string, VectorDocumentData> _activeDocuments 
            = new Dictionary<string, VectorDocumentData>();
        private readonly List<VectorDocumentData> _docsSheduledForDispose = new List<VectorDocumentData>();

        public int RecentlyUsedDocumentsCount { get; }

        /// <summary>
        /// Only zero is rejected; clearing is tied to project unload.
        /// </summary>
        public Cache(int recentlyUsedDocumentsCount)
        {
            if(recentlyUsedDocumentsCount == 0)
                throw new ArgumentException("Parameter should be greater than 0");
            RecentlyUsedDocumentsCount = recentlyUsedDocumentsCount;
            _recentlyUsedDocs = new DictionaryLRU<string, VectorDocumentData>(recentlyUsedDocumentsCount);
            LoadedProject.OnProjectDidUnloaded += Clear;
        }

        /// <summary>
        /// Looks only at active documents and does not retain, so the caller gets no reference of
        /// its own.
        /// </summary>
        public bool TryGetActiveOnlyDocument(string path, out VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                return _activeDocuments.TryGetValue(path, out docDesc);
            }
        }

        /// <summary>
        /// Returns a retained document; one found in the recently used list or awaiting disposal is
        /// moved back to the active set.
        /// </summary>
        public bool TryGetDocument(string path, out VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                bool res = _activeDocuments.TryGetValue(path, out docDesc);
                //when document is desired and not marked in active documents
                //it means that it can be marked to dispose
                //try to get it from list of recently used
                //or from dispose-candidates - useful when two threads try to get document simultaneously
                if (res)
                {
                    docDesc.Retain();
                }
                else
                {
                    res = Retrieve(path, out docDesc);
                    if(res)
                        _activeDocuments[path] = docDesc;
                }
                return res;
            }
        } 
        
        /// <summary>
        /// Registers a newly opened document as active and takes the caller's reference.
        /// </summary>
        public void ActivateDocument(VectorDocumentData docDesc)
        {
            lock (_activeDocuments)
            {
                _activeDocuments[docDesc.Path] = docDesc;
                docDesc.Retain();
            }
        } 
        
        /// <summary>
        /// A document that is not in the active set is ignored, so a second drop does nothing.
        /// Reference counts are not changed here.
        /// </summary>
        public void DropDocument(VectorDocumentData docDesc, bool immediateClose = false)
        {
            lock (_activeDocuments)
            {
                if (!_activeDocuments.Remove(docDesc.Path))
                    return;

                if (immediateClose)
                {
                    docDesc.Dispose();
                    return;
                }

                StoreInRecentlyUsed(docDesc);
            }
        }

        /// <summary>
        /// Moves every active and recently used document to the dispose list under both locks, then
        /// disposes them all on the worker, whatever their reference counts.
        /// </summary>
        public void Clear()
        {
            Debug.Log("Clear VectorDocumentCache");
            lock (_activeDocuments)
            {
                lock (_docsSheduledForDispose)
                {
                    _docsSheduledForDispose.AddRange(_activeDocuments.Values);
                    _activeDocuments.Clear();
                    _docsSheduledForDispose.AddRange(_recentlyUsedDocs.Values);
                    _recentlyUsedDocs.Clear();
                }
            }

            VectorDocumentProcessor.Instance.threadAddTask(() =>
            {
                lock (_docsSheduledForDispose)
                {
                    foreach (var doc in _docsSheduledForDispose)
                        doc.Dispose();
                    _docsSheduledForDispose.Clear();
                }
            });
        }

        /// <summary>
        /// Called under the active-documents lock. When the list is full, the least recent document
        /// is evicted first and queued for disposal on the worker; for example, with capacity 3 and
        /// A, B, C held, dropping D evicts A. A path already present is only logged, and Add then
        /// keeps the older entry.
        /// </summary>
        private void StoreInRecentlyUsed(VectorDocumentData doc)
        {
            var path = doc.Path;
            if (_recentlyUsedDocs.ContainsKey(path))
            {
                Debug.Log($"Item {path} is already in recently used");
            }
            //if max capacity is reached, dispose the removed item
            if (_recentlyUsedDocs.Count == RecentlyUsedDocumentsCount)
            {
                _recentlyUsedDocs.RemoveLRUItem(out VectorDocumentData itemToDispose);

                lock (_docsSheduledForDispose)
                {
                    _docsSheduledForDispose.Add(itemToDispose);
                }
                Debug.Log($"Item {itemToDispose.Path} scheduled for dispose");
                VectorDocumentProcessor.Instance.threadAddTask(() => DisposeDocument(itemToDispose));
            }

            _recentlyUsedDocs.Add(path, doc);
            Debug.Log($"Item {path} was put in recently used");
        }

        /// <summary>
        /// Second- and third-tier lookup for TryGetDocument; either kind of hit returns a retained
        /// document.
        /// </summary>
        private bool Retrieve(string path, out VectorDocumentData doc)
        {
            if (_recentlyUsedDocs.Remove(path, out doc))
            {
                doc.Retain();
                Debug.Log($"Item {path} was retrieved from recently used");
                return true;
            }

            doc = RetainDocument(path);
            if (doc != null)
            {
                Debug.Log($"Item {path} was retrieved from scheduled for dispose");
                return true;
            }
            Debug.Log($"Item {path} was not found in cache");
            return false;
        }

        /// <summary>
        /// Skipped while the document is still referenced; it then stays in the dispose list, where
        /// RetainDocument or Clear can still reach it.
        /// </summary>
        private void DisposeDocument(VectorDocumentData doc)
        {
            lock (_docsSheduledForDispose)
            {
                if(doc.IsReferenced)
                    return;
                _docsSheduledForDispose.Remove(doc);
            }
            doc.Dispose();
        }

        /// <summary>
        /// Reclaims a document that is waiting for disposal; retaining it makes any pending
        /// DisposeDocument task for it return early.
        /// </summary>
        private VectorDocumentData RetainDocument(string path)
        {
            lock (_docsSheduledForDispose)
            {
                var idx = _docsSheduledForDispose.FindIndex((item) => item.Path == path);
                if (idx >= 0)
                {
                    var doc = _docsSheduledForDispose[idx];
                    doc.Retain();
                    _docsSheduledForDispose.RemoveAt(idx);
                    return doc;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Input for SheetsToPDFExporter: one item per destination file, with its sheets and markups in
    /// page order.
    /// </summary>
    public class ExportToPdfData
    {
        public int issuePinSize;
        public List<VectorDocumentExportItem> items;
    }

    /// <summary>
    /// Orders viewports by area, smallest first when used for sorting.
    /// </summary>
    public class SheetViewportsComparer : IComparer<DocumentViewport>
    {
        private static SheetViewportsComparer _instance;

        public int Compare(DocumentViewport lhs, DocumentViewport rhs)
        {
            var leftArea = (lhs.maxX - lhs.minX) * (lhs.maxY - lhs.minY);
            var rightArea = (rhs.maxX - rhs.minX) * (rhs.maxY - rhs.minY);

            return leftArea.CompareTo(rightArea);
        }

        public static SheetViewportsComparer Instance => _instance ?? (_instance = new SheetViewportsComparer());
    }

    /// <summary>
    /// Null paths are passed as null arrays. Result code 2 gets its own message and every other
    /// non-zero code a generic one; both throw.
    /// </summary>
    private void DoRenderPreviewAndOCR(IntPtr handle, int rotation, string thumbPath, string ocrPreviewPath)
    {
        var thumbPathArr = thumbPath == null ? null : Encoding.UTF8.GetBytes(thumbPath);
        var previewPathArr = ocrPreviewPath == null ? null : Encoding.UTF8.GetBytes(ocrPreviewPath);
        int res;
        using (var thumbPinned = MakePinned(thumbPathArr))
        {
            using (var previewPinned = MakePinned(previewPathArr))
            {
                res = Lib_RenderPreviewAndOCR(handle, rotation, thumbPinned.NativeAddress,
                    previewPinned.NativeAddress, IntPtr.Zero);
            }
        }
        switch (res)
        {
            case 0:
                return;
            case 2:
                throw new Exception("Error occurred during render preview: can't write png");
            default:
                throw new Exception("Error occurred during render preview");
        }
    }

    /// <summary>
    /// The page is closed even if rendering throws, and texts are stored only when non-empty.
    /// </summary>
    private void RenderPreviewAndOCR(IntPtr handle, int pageIdx,int rotation, string thumbPath, string previewOCRpath, string metaPath)
    {
        var hpage = IntPtr.Zero;
        DoOpenPage(handle, pageIdx, ref hpage);
        byte[] texts;
        try
        {
            DoRenderPreviewAndOCR(hpage, rotation, thumbPath, previewOCRpath);
            DoGetPageTextsUtf8(hpage, out texts);
        }
        finally
        {
            DoClosePage(hpage);
        }
        if (texts.Length > 0)
        {
            vim.SheetText.StoreToFile(metaPath, texts);
        }
    }

    /// <summary>
    /// Two calls: the first, with no buffer, returns the size including the trailing NUL, and a
    /// size of 0 or 1 means no text. The final NUL is turned into a space, so the bytes can be
    /// appended as they are. Example: size 6 for "hello" returns the bytes "hello ".
    /// </summary>
    public static void DoGetPageTextsUtf8(IntPtr pageHandle, out byte[] textUtf8)
    {
        var buf_size = 0;

        Lib_GetPageTextUtf8(pageHandle, IntPtr.Zero, ref buf_size);
        // empty string contains a trailing zero (NUL)
        if (buf_size <= 1)
        {
            textUtf8 = Array.Empty<byte>();
            return;
        }

        var result = new byte[(int)buf_size];
        
        using (var buffer = MakePinned(result))
        {
            Lib_GetPageTextUtf8(pageHandle, buffer.NativeAddress, ref buf_size);
        }

        //Lib_GetPageTextUtf8 has a weird behaviour when the NUL termination char is not at the end
        if(result[result.Length -1] == 0)
            result[result.Length -1] = (byte)' ';

        textUtf8 = result;
    }

    /// <summary>
    /// Collects the blocks of one enumeration into a single string, one space between blocks, and
    /// records for each block the index where its text ends. Example: blocks "ab" and "cd" give "ab
    /// cd" with ends 2 and 5.
    /// </summary>
    private sealed class TextBlocksConverter
    {
        private readonly List<TextBlock> _textBlocksList = new List<TextBlock>();
        private char[] _chars = new char[1024];
        private int _charsPos = 0;

        public void Add(ref TextBlockInternal textBlockData)
        {
            AppendNullTerminatedUtf8ToChars(textBlockData.ptrNullTerminatedUtf8String, ref _chars, ref _charsPos);
            var entry = new TextBlock
            {
                bbox = new BBox
                {
                    left = textBlockData.left,
                    bottom = textBlockData.bottom,
                    right = textBlockData.right, 
                    top = textBlockData.top
                },
                idxTextEnd = _charsPos
            };
            _textBlocksList.Add(entry);
        }

        public TextBlocks Get()
        {
            return new TextBlocks(new string(_chars, 0, _charsPos), _textBlocksList);
        }

        /// <summary>
        /// Counts bytes up to the first NUL.
        /// </summary>
        private static unsafe int StrLen(byte* str)
        {
            int step = 0;
            for (; str[step] != 0; ++step)
            { }
            return step;
        }

        /// <summary>
        /// Grows the buffer to hold the worst-case char count plus the separating space, then
        /// decodes straight into it. Example: with 1024 chars of which 1000 are used, a 100-byte
        /// block needs 1000 + 101 + 1 = 1102, so the buffer doubles to 2048.
        /// </summary>
        private static unsafe void AppendNullTerminatedUtf8ToChars(IntPtr ptrToNullTerminatedCstring, ref char[] chars,
            ref int charsPos)
        {
            byte* utf8Ptr = (byte*)ptrToNullTerminatedCstring;

            int byteCount = StrLen(utf8Ptr);

            int charCountMax = Encoding.UTF8.GetMaxCharCount(byteCount);

            int charsPosDesiredMin = charsPos + charCountMax + 1;
            if (charsPosDesiredMin > chars.Length)
            {
                // order double by desiredMin
                int charsCapacityDesired = chars.Length * 2;
                if (charsCapacityDesired < charsPosDesiredMin)
                    charsCapacityDesired = charsPosDesiredMin;
                Array.Resize(ref chars, charsCapacityDesired);
            }

            // insert white space
            if (charsPos > 0)
            {
                chars[charsPos] = ' ';
                charsPos += 1;
            }

            var utf8Span = new ReadOnlySpan<byte>(utf8Ptr, byteCount);
            var charSpan = new Span<char>(chars, charsPos, charCountMax);

            // The real count replaces the maximum, so the position advances only by the chars
            // actually written.
            charCountMax = Encoding.UTF8.GetChars(utf8Span, charSpan);
            charsPos += charCountMax;
        }
    }

    /// <summary>
    /// Passes the converter through the native ctx pointer as a GCHandle, since native code cannot
    /// hold a managed reference; the handle is freed once the enumeration call has returned.
    /// </summary>
    public static TextBlocks DoGetPageTextBlocks(IntPtr pageHandle)
    {
        var converter = new TextBlocksConverter();
        var converterGCHandle = GCHandle.Alloc(converter);

        EnumeratePageTextBlocks(pageHandle,
                                new TextBlockEnumCallbackDelegate(TextBlockEnumCallback),
                                GCHandle.ToIntPtr(converterGCHandle));

        var result = converter.Get();

        converterGCHandle.Free();

        return result;
    }
    /// <summary>
    /// Turns the GCHandle in ctx back into the converter.
    /// </summary>
    private static void TextBlockEnumCallback(ref TextBlockInternal box, IntPtr ctx)
    {
        var converter = (TextBlocksConverter)GCHandle.FromIntPtr(ctx).Target;
        converter.Add(ref box);
    }

    /// <summary>
    /// The native call fills a fixed 1024-byte buffer; the label is the UTF-8 text up to the first
    /// NUL, or all 1024 bytes if there is none.
    /// </summary>
    private void DoGetPageLabel(IntPtr handle, out string sheetName)
    {
        var sheetNameArr = new byte[1024];
        int result;
        using (var sheetNamePinned = new PinnedArray<byte>(sheetNameArr))
        {
            result = Lib_GetPageLabel(handle, sheetNamePinned.NativeAddress);
        }

        if (result != 0)
        {
            throw new Exception("Error occurred during get page label");
        }

        var cnt = 0;
        for (int n = sheetNameArr.Length; cnt < n && sheetNameArr[cnt] != 0; ++cnt) ;
        sheetName = System.Text.Encoding.UTF8.GetString(sheetNameArr, 0, cnt);
    }
    /// <summary>
    /// Thin wrapper that turns a non-zero native result into an exception; on the worker,
    /// threadStep logs whatever escapes a task.
    /// </summary>
    internal static void DoCloseDocument(IntPtr handle)
    {
        if (Lib_CloseDocument(handle) != 0)
            throw new Exception("VectorDocumentProcessor: Error occurred during close document");
    }

    internal static void DoClosePage(IntPtr handle)
    {
        if (Lib_ClosePage(handle) != 0)
        {
            throw new Exception("Error occurred during close page");
        }
    }

    internal void DoClearMarkup(IntPtr pageHandle, IntPtr handle)
    {
        if (Lib_ClearMarkup(pageHandle, handle) != 0)
            throw new Exception("Error occurred during clear markup");
    }
    internal void DoDestroyMarkupPage(IntPtr pageHandle)
    {
        if (Lib_DestroyMarkupPage(pageHandle) != 0)
            throw new Exception("Error occurred during clear all markups");
    }

    internal void DoCreateMarkup(IntPtr pageHandle, EMarkupType markupType, ref IntPtr handle)
    {
        if (Lib_CreateMarkup(pageHandle, (int) markupType, ref handle) != 0)
            throw new Exception("Error occurred during create markup");
    }

    internal void DoUpdateMarkup(IntPtr pageHandle, IntPtr handle, ref MarkupData data)
    {
        int res;
        using (var p = new Pinned<MarkupData>(data))
        {
            res = Lib_UpdateMarkup(pageHandle, handle, p.NativeAddress);
        }

        if (res != 0)
            throw new Exception("Error occurred during update markup");
    }

    internal void DoChangeLayer(IntPtr pageHandle, IntPtr handle, int pos)
    {
        Lib_ChangeMarkupOrder(pageHandle, handle, pos);
    }

    /// <summary>
    /// Copies offset and size into ImageBufferParams, truncating to ints; the destination starts at
    /// row 0 and spans the texture's full height.
    /// </summary>
    internal void DoRenderMarkups(IntPtr pageHandle,
        Vector2 offset, Vector2 size, IntPtr textureHandle, int textureWidth, int textureHeight, IntPtr renderBuffer)
    {
        var bufferParams = new ImageBufferParams
        {
            pageHandle = pageHandle,
            left = (int) offset.x,
            top = (int) offset.y,
            width = (int) size.x,
            height = (int) size.y,
            rotation = 0,
            textureWidth = textureWidth,
            textureHeight = textureHeight,
            texturePointer = textureHandle,
            flags = ERenderFlags.None,
            destY = 0,
            destHeight = textureHeight,
        };
        var res = Lib_RenderMarkups(renderBuffer, ref bufferParams);

        if (res != 0)
            throw new Exception("Error occurred during render markups");
    }

    /// <summary>
    /// Only the aspect ratio, width divided by height, reaches the native call.
    /// </summary>
    internal void DoCreateMarkupPage(out IntPtr pageHandle, float width, float height)
    {
        pageHandle = IntPtr.Zero;
        if (Lib_CreateMarkupPage(width / height, ref pageHandle) != 0)
            throw new Exception("Error occurred during open markup page");
    }

    private void DoAcquireMarkupsRenderBuffer(out IntPtr handle)
    {
        handle = IntPtr.Zero;
        if (Lib_AcquireMarkupsRenderBuffer(ref handle) != 0)
            throw new Exception("Error occurred during acquire markups render buffer");
    }

    private void DoAcquireDocRenderBuffer(out IntPtr handle)
    {
        handle = IntPtr.Zero;
        if (Lib_AcquireDocRenderBuffer(ref handle) != 0)
            throw new Exception("Error occurred during acquire doc render buffer");
    }

    internal void DoLoadFontFromFile(TextStyle style, string path)
    {
        int result;
        using (var p = new PinnedArray<byte>(Encoding.UTF8.GetBytes(path)))
        {
            result = Lib_LoadFontFromFile(style, p.NativeAddress);
        }
        if (result != 0)
            throw new Exception("Error occurred during load font from file");
    }

    internal void DoLoadFont(TextStyle style, byte[] data)
    {
        int result;
        using (var p = new PinnedArray<byte>(data))
        {
            result = Lib_LoadFont(style, p.NativeAddress);
        }
        if (result != 0)
            throw new Exception("Error occurred during load font");
    }

    internal void DoGetTextExtents(IntPtr pageHandle, ref MarkupData data, ref float width, ref float height)
    {
        int res;
        using (var p = new Pinned<MarkupData>(data))
        {
            res = Lib_GetTextExtents(pageHandle, p.NativeAddress, ref width, ref height);
        }
        if (res > 1) // ignore font loading errors
            throw new Exception("Error occurred during DoGetTextHeight");
    }

    private static void DoGetTextLineExtents(
        string text,
        float fontSize,
        TextStyle style,
        TextWrapMode wrapMode,
        TextTrimMode trimMode,
        ref float wrapOrWidth,
        ref float maxOrActualHeight)
    {
        using (var textUtf8 = MakePinned<byte>(Encoding.UTF8.GetBytes(text)))
        {
            Lib_GetTextLineExtents(textUtf8.NativeAddress, fontSize, (int)style, (int)wrapMode, (int)trimMode,
                ref wrapOrWidth, ref maxOrActualHeight);
        }
    }

    /// <summary>
    /// Null, not an empty array, when the page has no viewports.
    /// </summary>
    internal static void DoGetViewportData(IntPtr handle, out DocumentViewport[] viewports)
    {
        var cnt = 0;
        Lib_GetViewportsCount(handle, ref cnt);
        if (cnt == 0)
        {
            viewports = null;
            return;
        }

        viewports = new DocumentViewport[cnt];
        for (int i = 0; i < cnt; ++i)
        {
            var data = new DocumentViewport();
            Lib_GetViewportData(handle, i, ref data);
            viewports[i] = data;
        }
    }
    #endregion
#region Libs
    /// <summary>
    /// Struct wrapper that PinnedArray pins in place of the array itself.
    /// </summary>
    private struct GenericArrayArg<T> where T : struct
    {
        public T[] buf;
    }

    /// <summary>
    /// Pins a boxed copy of the value, so writes through NativeAddress do not reach the original
    /// variable; arrays inside it are shared references.
    /// </summary>
    public struct Pinned<T> : IDisposable
    {
        private GCHandle handle;

        public Pinned(T t)
        {
            handle = GCHandle.Alloc(t, GCHandleType.Pinned);
        }

        public IntPtr NativeAddress => handle.AddrOfPinnedObject();

        /// <summary>
        /// Freeing is skipped when the handle was never allocated, so a default instance can be
        /// disposed.
        /// </summary>
        private void Release()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }

        public void Dispose()
        {
            Release();
        }
    }

    public static Pinned<T> MakePinned<T>(T t)
    {
        return new Pinned<T>(t);
    }

    /// <summary>
    /// Pins a GenericArrayArg value that holds the array; NativeAddress is the address of that
    /// pinned wrapper.
    /// </summary>
    public struct PinnedArray<T> : IDisposable where T : struct
    {
        private GCHandle handle;

        public static PinnedArray<T> Create(T[] t)
        {
            return new PinnedArray<T>(t);
        }

        public PinnedArray(T[] ar)
        {
            var arg = new GenericArrayArg<T>
            {
                buf = ar,
            };
            handle = GCHandle.Alloc(arg, GCHandleType.Pinned);
        }


        public IntPtr NativeAddress => handle.AddrOfPinnedObject();

        private void Release()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }

        public void Dispose()
        {
            Release();
        }
    }

    public static PinnedArray<T> MakePinned<T>(T[] t) where T : struct
    {
        return new PinnedArray<T>(t);
    }

    /// <summary>
    /// Example: Clamp(15, 0, 10) is 10 and Clamp(-3, 0, 10) is 0.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(value, max));
    }

    /// <summary>
    /// The UTF-8 path is pinned for the call, handle is reset to zero first, and the native int
    /// result and type code are cast straight to the two enums.
    /// </summary>
    internal static bool DoParse(string path, ref IntPtr handle, ref int pagesCount, out DocumentType docType, out OpenResultCode result)
    {
        using (var p = new PinnedArray<byte>(Encoding.UTF8.GetBytes(path)))
        {
            handle = IntPtr.Zero;
            var type = 0;
            result = (OpenResultCode)Lib_Parse(p.NativeAddress, ref handle, ref pagesCount, ref type);
            docType = (DocumentType)type;
            return result == OpenResultCode.Success;
        }
    }

    internal static void DoOpenPage(IntPtr handle, int pageIdx, ref IntPtr pageHandle)
    {
        if (Lib_OpenPage(handle, pageIdx, ref pageHandle) != 0)
        {
            throw new Exception("Error occurred during open page");
        }
    }

    internal static void DoGetPageExtents(IntPtr pageHandle, out Vector2 extents)
    {
        var w = 0f;
        var h = 0f;
        if (Lib_GetPageExtents(pageHandle, ref w, ref h) != 0)
        {
            throw new Exception("Error occurred during get page extents");
        }

        extents = new Vector2(w, h);
    }

    /// <summary>
    /// Writes each page's width and height straight into the array element through ref fields; any
    /// failure throws.
    /// </summary>
    private static void DoGetPageExtents(IntPtr docHandle, int pagesCount, out Vector2[] pagesExtents)
    {
        pagesExtents = new Vector2[pagesCount];
        for (int i = 0; i < pagesCount; ++i)
        {
            if (Lib_GetPageExtentsByIndex(docHandle, i, ref pagesExtents[i].x, ref pagesExtents[i].y) != 0)
            {
                throw new Exception("Error occurred during get page extents");
            }
        }
    }

    /// <summary>
    /// Size query first, then the fill; if either call fails the result is null.
    /// </summary>
    internal static void DoDumpPageSegments(IntPtr handle, out PathPoint[] points)
    {
        int pointsCnt = 0;
        int res = Lib_DumpPageSegments(handle, IntPtr.Zero, ref pointsCnt);
        if (res != 0)
        {
            points = null;
            return;
        }

        var arr = new PathPoint[pointsCnt];

        using (var p = MakePinned<PathPoint>(arr))
        {
            res = Lib_DumpPageSegments(handle, p.NativeAddress, ref pointsCnt);
        }

        points = res == 0 ? arr : null;
    }

    /// <summary>
    /// bufferParams is passed by value here, so native changes to it do not reach the caller; done
    /// is written back.
    /// </summary>
    public void DoRender(IntPtr renderBuffer, ImageBufferParams bufferParams, ref bool done)
    {
        if (Lib_Render(renderBuffer, ref bufferParams, ref done) != 0)
            throw new Exception("Error occurred during render");
    }

    public static IntPtr GetRenderBufferPixels(IntPtr renderBuffer)
    {
        return Lib_GetRenderBufferPixelsPtr(renderBuffer);
    }
#endregion

    #region Helpers
    /// <summary>
    /// Native callback: the bytes are UTF-32 text, converted in place for right-to-left display.
    /// The result is written back truncated to the original byte length. The return is 0 when the
    /// RTL service reports right-to-left text and 1 otherwise. It works through the shared static
    /// buffer.
    /// </summary>
    private static int ConvertRTL(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen)
    {
        // Grows the scratch buffer for long input; the buffer is reused across calls.
        if (dataBytesLen > BufferForRTL.Length)
            BufferForRTL = new byte[dataBytesLen];
        Marshal.Copy(pSrcBytes, BufferForRTL, 0, dataBytesLen);
        var tmpStr = System.Text.Encoding.UTF32.GetString(BufferForRTL, 0, dataBytesLen);
        tmpStr = RTL.RTLService.Convert(tmpStr, RTL.NumberFormat.Western);
        bool tmpIsRTL = RTL.RTLService.isRTL;
        int byteCnt = System.Text.Encoding.UTF32.GetMaxByteCount(tmpStr.Length);
        if (byteCnt > BufferForRTL.Length)
            BufferForRTL = new byte[byteCnt];
        int byteCntConvert = System.Text.Encoding.UTF32.GetBytes(tmpStr, 0, tmpStr.Length, BufferForRTL, 0);
        // Never writes more bytes than the caller's buffer held.
        Marshal.Copy(BufferForRTL, 0, pSrcBytes, Math.Min(dataBytesLen, byteCntConvert));
        return tmpIsRTL ? 0 : 1;
    }
    /// <summary>
    /// Native log callback: the message is read as an ANSI string and written with a fixed prefix;
    /// the error flag is not used.
    /// </summary>
    private static void Log(bool error,IntPtr pStr)
    {
        amazon.lib.Log.Write("PDFRender: {0}", Marshal.PtrToStringAnsi(pStr));
    }
    #endregion
}

/*
 * Looks up package status for scanned barcodes on the backend, turns the response into a
 * displayable BarcodeInfo and shows it in dialog fragments with optional editing. FetchAndShowInfo
 * drives the main path: FetchInfo posts the request, RespToInfo and OrderInfo2BarcodeInfo map the
 * first non-"LPKY" package, and ShowData builds the info dialog on the UI thread. The single
 * shared instance keeps the last Ident and BarCodeInfo, which CheckValuesAndBuildRequest and Save
 * read later, so a fetch must succeed before a save. Unit load lookups go through
 * FetchUnitLoadInfo, whose result HandleAklFetchResult checks in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using static CalvaTo.BackendManager;

namespace CalvaTo.Managers
{
    public class BarcodeInfoMngr
    {

        /// <summary>
        /// Created on first access through GetBarcodeInfoMngr and reused afterwards, so Ident,
        /// BarCodeInfo and LatestException are shared by every caller.
        /// </summary>
        private static BarcodeInfoMngr? instance;
        public static BarcodeInfoMngr Instance
        {
            get
            {
                return GetBarcodeInfoMngr();
            }
        }
        public BarcodeInfo? BarCodeInfo { get; private set; }
        public string? Ident { get; private set; }
        /// <summary>
        /// Suppresses repeated error dialogs in FetchUnitLoadInfo: a problem "type" it reports as
        /// already handled is neither shown nor logged again.
        /// </summary>
        CodeAlreadyHandledUtil ErrorAlreadyHandledUtil = new CodeAlreadyHandledUtil(1500);

        private BarcodeInfoMngr()
        {
        }

        public static BarcodeInfoMngr GetBarcodeInfoMngr()
        {
            instance = instance != null ? instance : new BarcodeInfoMngr();
            return instance;
        }


        /// <summary>
        /// Every path returns null, so callers get the fetched data through BarCodeInfo and Ident
        /// and through the dialog, not through the returned task.
        /// </summary>
        public async Task<BarcodeInfo>? FetchAndShowInfo(string bc, AppCompatActivity act, Action resumeScanningAction = null, Action endAction = null, bool editable = true, bool hideCntrlButtons = false)
        {
            // Do not handle truck unit loads
            if (bc.StartsWith("LPKY"))
            {
                Utils.ShowAlert("Toiminto ei käytettävissä kuljetusyksikköjen koodeille.", act);
                return null;
            }

            // A null response means a non-OK status or an exception, and in the exception case
            // LatestException holds the cause.
            ResponseModelPackageStatus respModel = await FetchInfo(bc);
            if(respModel != null)
            {
                var (data, ident, packageRespModel) = RespToInfo(respModel);
                Ident = ident;

                ShowData(ident, data, act, resumeScanningAction, endAction, editable, packageRespModel, hideCntrlButtons);
                // Assigned after ShowData, which is safe because the edit handler reads
                // BarCodeInfo only when the user taps it, after the UI thread has shown the
                // dialog.
                BarCodeInfo = data;
            } else
            {
                Utils.ShowAlert("Jokin meni pieleen, tarkista verkkoyhteys", act);
            }
            return null;
        }

        /// <summary>
        /// Same fetch and mapping as FetchAndShowInfo, but without UI or changes to Ident and
        /// BarCodeInfo; it returns (null, null) when the fetch fails.
        /// </summary>
        public async Task<(ResponseModelPackageStatus respModel, BarcodeInfo data)> FetchAndConvert2Info(string bc)
        {
            ResponseModelPackageStatus respModel = await FetchInfo(bc);
            if (respModel != null)
            {
                var (data, ident, packageRespModel) = RespToInfo(respModel);

                return (respModel, data);
            }
            return (null, null);
        }

        public async Task<ResponseModelPackageStatus?> FetchInfo(List<string> bcs)
        {
            // Each barcode becomes one package entry stamped with the current time, then goes
            // through the array overload.
            var pkgs = bcs.Select(bc => new RequestModelPackageStatus.JsonPackage { PackageIdentity = bc, DateTimeScanned = Utils.GetDateNow() }).ToArray();
            return await FetchInfo(pkgs);
        }

        public async Task<ResponseModelPackageStatus?> FetchInfo(string bc)
        {
            var pkgs = new RequestModelPackageStatus.JsonPackage[] {
                    new RequestModelPackageStatus.JsonPackage { PackageIdentity = bc, DateTimeScanned = Utils.GetDateNow() }};
            return await FetchInfo(pkgs);
        }

        /// <summary>
        /// All FetchInfo overloads end here; it returns the response only when the backend reports
        /// HTTP OK and null otherwise.
        /// </summary>
        public async Task<ResponseModelPackageStatus?> FetchInfo(RequestModelPackageStatus.JsonPackage[] pkgs)
        {
            RequestModelPackageStatus respAndErr = new RequestModelPackageStatus
            {
                Packages = pkgs,
                customerAcknowledgements = null,
                Status = null,
                RequestSenderIsFreeScan = false
            };

            try
            {
                // These settings ask Json.NET to leave out null members, such as the
                // acknowledgements and status set to null above.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };

                ResponseModelPackageStatus respAndErrRet = await BackendManager.GetJsonPostRespWithPath<ResponseModelPackageStatus, RequestModelPackageStatus>(Constants.actionParcelStatusForDriver, respAndErr, settings);
                if (respAndErrRet.HttpError == System.Net.HttpStatusCode.OK)
                {
                    return respAndErrRet;
                }
            }
            catch (Exception e)
            {
                // Set only on exception and never cleared, so after a later success it can still
                // hold an older error.
                LatestException = e;
                Utils.Log(e);
            }
            return null;
        }

        public Exception? LatestException { get; private set; }

        /// <summary>
        /// The response must hold at least one package whose identity does not start with "LPKY";
        /// otherwise pkg is null and the mapping dereferences it.
        /// </summary>
        public (BarcodeInfo BarcodeInfo, string resIdent, ResponseModelPackageStatus.JsonPackagePlanOrderInfo JsonPackagePlanOrderInfo) RespToInfo(ResponseModelPackageStatus resp)
        {
            var pkg = resp.Packages.FirstOrDefault(p => !p.PackageIdentity.StartsWith("LPKY"));
            return OrderInfo2BarcodeInfo(pkg);
        }

        /// <summary>
        /// Copies the order fields into the BarcodeInfo display model and also returns the package
        /// identity and the raw package. Dimensions come in metres and are shown in centimetres: a
        /// height of 0.5 becomes "50". Commas from the current culture are replaced with dots, so
        /// the invariant parsing in CheckValuesAndBuildRequest can read the values back.
        /// </summary>
        public static (BarcodeInfo BarcodeInfo, string resIdent, ResponseModelPackageStatus.JsonPackagePlanOrderInfo JsonPackagePlanOrderInfo) OrderInfo2BarcodeInfo(ResponseModelPackageStatus.JsonPackagePlanOrderInfo pkg)
        {
            BarcodeInfo barcodeInfo = new BarcodeInfo();
            barcodeInfo.DeliveryIdent.Value = pkg.CargoName;
            barcodeInfo.DeliveryPlace.Name.Value = pkg.DeliveryPlaceName;
            barcodeInfo.DeliveryPlace.StreetAddress.Value = pkg.DeliveryAddress;
            barcodeInfo.DeliveryPlace.PostNumber.Value = pkg.DeliveryPostCode;
            barcodeInfo.DeliveryPlace.Town.Value = pkg.DeliveryBranch;
            barcodeInfo.DeliveryPlace.DiversionName.Value = pkg.DiversionPlaceName;
            barcodeInfo.DeliveryPlace.DiversionStreetAddress.Value = pkg.DiversionAddress;
            barcodeInfo.DeliveryPlace.DiversionPostNumber.Value = pkg.DiversionPostCode;
            barcodeInfo.DeliveryPlace.DiversionTown.Value = pkg.DiversionBranch;
            barcodeInfo.DeliveryIdent.Value = pkg.TrackingNumber;
            barcodeInfo.CustomerName.Value = pkg.CustomerName;
            barcodeInfo.PlannedDelivRoute.Value = pkg.PlannedDeliveryRoute;
            barcodeInfo.DeliveryTerminalName.Value = pkg.DestinationTerminal;
            barcodeInfo.UnitLoadCode.Value = pkg.UnitLoadIdent;
            barcodeInfo.UnitLoadPlace.Value = pkg.UnitLoadPlace;
            barcodeInfo.PackageInfo.Kg.Value = pkg.Kg.ToString().Replace(",", ".");
            barcodeInfo.PackageInfo.Height.Value = (pkg.Height * 100).ToString().Replace(",", ".");
            barcodeInfo.PackageInfo.Width.Value = (pkg.Width * 100).ToString().Replace(",", ".");
            barcodeInfo.PackageInfo.Length.Value = (pkg.Length * 100).ToString().Replace(",", ".");
            barcodeInfo.PackageInfo.Kg.Unit = "kg";
            barcodeInfo.PackageInfo.Height.Unit = "cm";
            barcodeInfo.PackageInfo.Width.Unit = "cm";
            barcodeInfo.PackageInfo.Length.Unit = "cm";
            barcodeInfo.PackageInfo.PackageType.Value = pkg.PackageType?.Name;
            if (pkg.AdditionalServices != null)
            {
                // Each service is shown as "code name", one per line with a trailing comma:
                // services (A, x) and (B, y) give "A x,\nB y".
                var asStr = string.Join(",\n", pkg.AdditionalServices?.Select(a => a?.code + " " + a?.name));
                barcodeInfo.AdditionalServices.Value = asStr;

                // A package counts as separately handled when any additional service has the exact
                // code "SPT".
                barcodeInfo.SeparateHandlingOriginal = pkg.AdditionalServices.Any(a => a.code == "SPT");
            }
            else
            {
                barcodeInfo.SeparateHandlingOriginal = false;
            }
            // The user flag is reset on every mapping, so a new fetch discards any earlier user
            // choice.
            barcodeInfo.SeparateHandlingUserSet = false; // Initially this is false always    
            return (barcodeInfo, resIdent: pkg.PackageIdentity, pkg);
        }

        /// <summary>
        /// Builds the edit dialog from the values shown in the info dialog and opens it. It does
        /// nothing when package types have not been loaded yet; ShowData starts that load in the
        /// background, so an early tap on edit may do nothing.
        /// </summary>
        private void RunEditFragment(string ident, bool hasSpecialHandlingService, BarcodeInfo data, AppCompatActivity acAct, InfoDataFragment<BarcodeInfo> idf)
        {
            var pkgTypes = TrmUnitLoadMngr.GetPkgTypes();
            if (pkgTypes == null) return;
            var editData = new BarcodeInfoEdit(this);
            editData.Barcode.Value = ident;
            editData.Weight.Value = data.PackageInfo.Kg.Value;
            editData.Weight.Unit = "kg";
            editData.Lenght.Value = data.PackageInfo.Length.Value;
            editData.Lenght.Unit = "cm";
            editData.Width.Value = data.PackageInfo.Width.Value;
            editData.Width.Unit = "cm";
            editData.Height.Value = data.PackageInfo.Height.Value;
            editData.Height.Unit = "cm";
            editData.BarcodePackageType.Selections = pkgTypes;
            editData.BarcodePackageType.Value = data.PackageInfo.PackageType.Value;
            editData.SeparateHandle.Value = "Erilliskäsiteltävä";
            // When the package already has the service, the checkbox is shown checked and locked,
            // so the user can only add separate handling, not remove it.
            editData.SeparateHandle.Checked = hasSpecialHandlingService;
            editData.SeparateHandle.Enabled = !hasSpecialHandlingService;

            var editInfoDataFragment = new InfoDataFragment<BarcodeInfoEdit>(false) {
                TitleTxt = "Kollin muokkaus",
                Data = editData
            };
            editData.Fragment = editInfoDataFragment;
            editData.Data = data;

            // Called after Fragment and Data are assigned and before the buttons are wired, so any
            // state it records reflects the values filled in above.
            editData.SaveState();
            editInfoDataFragment.FirstAction = (async () =>
            {
                editData.ConfirmReady();
            }, "Valmis");

            editInfoDataFragment.SecondaryAction = (() =>
            {
                editData.ConfirmCancel();
            }, "Peruuta");

            // Package types are read again at click time, because the list may have finished
            // loading after the dialog opened.
            editData.BarcodePackageType.ClickAction = (et) =>
            {
                var pkgTypesInRunOnUi = TrmUnitLoadMngr.GetPkgTypes();
                if(pkgTypesInRunOnUi == null) return;
                var packageTypeDialog = new ListViewSelectDialogFragment<JsonPackageType>(Utils.GetValidActivity().GetString(Resource.String.package_type));
                // The chosen type updates the text field, the Selected object and the Value,
                // keeping the displayed name and the stored selection in step.
                acAct.GetListSelectionFromDialogFragment<JsonPackageType>(packageTypeDialog, pkgTypesInRunOnUi, (pt) =>
                {
                    et.Text = pt.Name;
                    editData.BarcodePackageType.Selected = pt;
                    editData.BarcodePackageType.Value = pt.Name;
                });
            };

            var ft = acAct.SupportFragmentManager.BeginTransaction();
            editInfoDataFragment.Show(ft, "EditDataFragment");
        }

        /// <summary>
        /// Shows the info dialog with "Skannaa" (dismiss, then resumeScanningAction) and "Lopeta"
        /// (dismiss, then endAction), plus an edit button when editable is true. The package-type
        /// prefetch is started without waiting for it, so RunEditFragment can find the types later.
        /// </summary>
        public void ShowData(string ident, BarcodeInfo data, AppCompatActivity acAct, Action resumeScanningAction, Action endAction, bool editable = true, ResponseModelPackageStatus.JsonPackagePlanOrderInfo? pkg = null, bool hideCntrlButtons = false)
        {
            Task.Run(async () => await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync((b) => { }, false));

            // Fragments are created and shown inside RunOnUiThread, because Android fragment
            // transactions must run on the UI thread and callers may come from background tasks.
            acAct.RunOnUiThread(() =>
            {
                var idf = new InfoDataFragment<BarcodeInfo>(hideCntrlButtons)
                {
                    TitleTxt = "Kollin tiedot",
                    Data = data,
                    SecondaryAction = (() =>
                    {
                        InfoDataFragment<BarcodeInfo>.DefaultDismiss();
                        endAction?.Invoke();
                    }, "Lopeta"),
                    FirstAction = (() =>
                    {
                        InfoDataFragment<BarcodeInfo>.DefaultDismiss();
                        resumeScanningAction?.Invoke();
                    }, "Skannaa")
                };
                idf.Data = data;

                if (editable == true)
                {
                    idf.EditAction = (() =>
                    {
                        // Computed when the button is tapped: the service counts if it is on the
                        // original package or if the user already set it, and the user flag is
                        // read from the shared BarCodeInfo.
                        var hasSpecialHandlingService = ExamineSpecialService(pkg, data) || BarCodeInfo.SeparateHandlingUserSet;
                        RunEditFragment(ident, hasSpecialHandlingService, data, acAct, idf);
                    }, "Muokkaa");
                }

                var ft = acAct.SupportFragmentManager.BeginTransaction();
                idf.Show(ft, "InfoDataFragment");
            });
        }

        /// <summary>
        /// True only when a package is given and one of its additional services has code "SPT",
        /// compared ignoring case; a null package or service list gives false.
        /// </summary>
        private bool ExamineSpecialService(ResponseModelPackageStatus.JsonPackagePlanOrderInfo? pkg, BarcodeInfo data)
        {
            if (pkg is ResponseModelPackageStatus.JsonPackagePlanOrderInfo && pkg.AdditionalServices != null)
            {
                return pkg.AdditionalServices.Any(addSer =>
                {
                    return addSer.code.Equals("SPT", StringComparison.InvariantCultureIgnoreCase);
                });
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a fixed sample package through the normal dialog path, setting Ident and
        /// BarCodeInfo just as a real fetch would.
        /// </summary>
        public async void DebugTest(TerminalActivity terminalActivity)
        {
            var(ident, pkg, data) = await GetStubData();
            Ident = ident;
            BarCodeInfo = data;
            ShowData(ident, data, terminalActivity, resumeScanningAction: () => { }, endAction: () => { }, true, pkg);
        }

        public ResponseModelPackageStatus DeserializeStubData()
        {
            // A fixed response with one ordinary package carrying the "SPT" service, followed by
            // an "LPKY" entry, so the "LPKY" filter is exercised.
            string jsonString = @"{""packages"":[{""ident"":""00370726200517006992"",""orderExists"":true,""deliveryPlaceName"":""Esimerkki Oy / Testikylä"",""deliveryAddress"":""Esimerkkitie 1"",""deliveryPostCode"":""30100"",""deliveryBranch"":""FORSSA"",""cargoName"":""LP PIKA"",""requiresSignature"":true,""unitLoadIdent"":""LPKY700000000016"",""trackingNumber"":""Test1Test1"",""customerName"":""Test"",""plannedDeliveryRoute"":""720 FORSSA"",""destinationTerminal"":""TERMINAALI FORSSA"",""unitLoadPlace"":""Esimerkki Oy / Testikylä"",""kg"":3,""length"":0.2,""width"":0.1,""height"":0.15,""packageType"":{""typeCode"":""10"",""name"":""Paketti""},""additionalServices"":[{""code"":""SPT"",""name"":""Erilliskäsiteltävä""},{""code"":""11"",""name"":""Blah11""}]},{""ident"":""LPKY700000000016"",""orderExists"":false,""deliveryPlaceName"":""Esimerkki Oy / Testikylä"",""deliveryAddress"":""Esimerkkitie 1"",""deliveryPostCode"":""30100"",""deliveryBranch"":""FORSSA"",""requiresSignature"":true,""trackingNumber"":null,""customerName"":null,""plannedDeliveryRoute"":null,""destinationTerminal"":null,""unitLoadPlace"":null}]}";

            ResponseModelPackageStatus respAndErr = JsonConvert.DeserializeObject<ResponseModelPackageStatus>(jsonString);
            return respAndErr;
        }

        public async Task<(string ident, ResponseModelPackageStatus.JsonPackagePlanOrderInfo packageInfo, BarcodeInfo)> GetStubData()
        {
            await Task.Delay(100);

            ResponseModelPackageStatus respAndErr = DeserializeStubData();
            // Uses the same filter as RespToInfo, so pkg is the package the BarcodeInfo was built
            // from.
            var pkg = respAndErr.Packages.FirstOrDefault(p => !p.PackageIdentity.StartsWith("LPKY"));
            var data = RespToInfo(respAndErr);
            return (ident: data.resIdent, pkg, data.BarcodeInfo);
        }

        /// <summary>
        /// Starts the unit load lookup and reports through act in a continuation, which may run off
        /// the UI thread. The outcome is one of three: OK gives (true, data, null); a faulted or
        /// cancelled task gives (false, null, exception); a non-OK status gives (false, data, null)
        /// and optionally an error dialog.
        /// </summary>
        internal void FetchUnitLoadInfo(string bc, Action<(bool ok, ResponseModelGetUnitLoad akl, Exception? e)> act, bool showErr = true)
        {
            // Retrieve the unit load info and fill data
            var utilTask = CalvaTo.utils.UnitLoadUtils.GetUnitLoad(bc).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result.status == System.Net.HttpStatusCode.OK)
                {
                    act((true, t.Result.uls!, null));
                } else if (t.Status != TaskStatus.RanToCompletion)
                {
                    try
                    {
                        // The task exception is an AggregateException, so the backend's
                        // DictionaryExp is looked for as its inner exception.
                        var dictExp = t.Exception?.InnerException as DictionaryExp;
					    if (dictExp != null)
					    {
                            var type = dictExp.GetProblemByKey("type");
                            // Only problem types not handled recently are shown or logged; showErr
                            // chooses between a dialog and a log entry.
                            var alreadyHandled = ErrorAlreadyHandledUtil.AlreadyHandledHandling(type);
                            if (!alreadyHandled)
                            {
                                if (showErr)
                                    Utils.HandleWebReqExp(dictExp);
                                else
                                    Utils.Log(dictExp);
                            }
                        }
                        // The callback always gets the full task exception, whether or not a
                        // DictionaryExp was found or the error was shown.
                        act((false, null, t.Exception));
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else if (t.Result.status != System.Net.HttpStatusCode.OK)
                {
                    if (showErr == true)
                        ShowError(t.Result.status);
                    // On this path the task ran to completion, so t.Exception is null and
                    // HandleException later shows its fallback message.
                    act((false, t.Result.uls, t.Exception));
                }
            });
        }


        /// <summary>
        /// Checks run in order: failure, then not an AKL unit, then already active. Only an
        /// inactive AKL unit opens the activation fragment; each other case ends with an error or a
        /// rescan prompt.
        /// </summary>
        internal void HandleAklFetchResult(string bc, (bool ok, ResponseModelGetUnitLoad akl, Exception? e) result)
        {
            if (HandleException(result))
                return;
            if (!result.akl.isMagazine)
            {
                ShowScanAgain("Skannattu koodi ei ole AKL-kuljetusyksikkö");
                return;
            }
            if (result.akl.isActive)
            {
                ShowScanAgain("AKL-kuljetusyksikkö on jo aktivoitu käyttöön");
                return;
            }
            TerminalActivity.Current.ShowActivateAklFragment(bc, result.akl);
        }

        public void ShowScanAgain(string question)
        {
            // "Skannaa uudelleen" restarts AKL activation through ActivateAklUnitload(null);
            // "Peruuta" only closes the dialog.
            var questFrag = QuestionFragment.From(null, question,
                ("Skannaa uudelleen", () => { TerminalActivity.Current.ActivateAklUnitload(null); }),
                ("Peruuta", () => { }));

            var ft = TerminalActivity.Current.SupportFragmentManager.BeginTransaction();
            questFrag.Show(ft, "questionFragment");
        }

        /// <summary>
        /// Returns false for a successful result and true after showing an error. A DictionaryExp
        /// is accepted directly or as the inner exception of an AggregateException; any other
        /// failure shows the exception text, or a generic message when there is none.
        /// </summary>
        private bool HandleException((bool ok, ResponseModelGetUnitLoad akl, Exception? e) result)
        {
            if (result.ok == true)
                return false;

            DictionaryExp? dictExp = null;
            if (result.e is DictionaryExp)
                dictExp = result.e as DictionaryExp;
            else if (result.e?.InnerException is DictionaryExp)
                dictExp = result.e.InnerException as DictionaryExp;
            else
            {
                ErrorDialogClass.ShowErrorDialog(Utils.GetActiveActivity(), result.e?.ToString() ?? "Toiminto epäonnistui");
                return true;
            }

            var activity = Utils.GetActiveActivity();
            Utils.ShowDictionaryException(activity, dictExp);

            return true;
        }

        private void ShowError(TaskStatus status)
        {
            ErrorDialogClass.ShowErrorDialog(Utils.GetActiveActivity(), msg: $"Toiminto epäonnistui: {status}");
        }
        private void ShowError(System.Net.HttpStatusCode status)
        {
            ErrorDialogClass.ShowErrorDialog(Utils.GetActiveActivity(), msg: $"Ongelmia yhteydessä: {status}");
        }

        /// <summary>
        /// Turns the shared BarCodeInfo package values (kg and cm strings) into a request in kg and
        /// metres, capping values that are too large and collecting a message for each cap. It
        /// needs BarCodeInfo from an earlier fetch, and it writes "0.0" back into blank fields as a
        /// side effect.
        /// </summary>
        internal (string appendMsg, CalvaTo.JsonModels.RequestParcelProperties reqRpp) CheckValuesAndBuildRequest()
        {
            var kg = 0f; var length = 0f; var width = 0f; var height = 0f;

            var pkgInfo = BarCodeInfo.PackageInfo;

            var request = new CalvaTo.JsonModels.RequestParcelProperties();
            // Only a decimal point is allowed: signs, thousands separators and surrounding spaces
            // fail the parse. A failed field is logged and left unset in the request.
            var nstyles = System.Globalization.NumberStyles.AllowDecimalPoint;
            if (string.IsNullOrWhiteSpace(pkgInfo.Kg.Value))
            {
                pkgInfo.Kg.Value = "0.0";
            }
            if (string.IsNullOrWhiteSpace(pkgInfo.Length.Value))
            {
                pkgInfo.Length.Value = "0.0";
            }
            if (string.IsNullOrWhiteSpace(pkgInfo.Width.Value))
            {
                pkgInfo.Width.Value = "0.0";
            }
            if (string.IsNullOrWhiteSpace(pkgInfo.Height.Value))
            {
                pkgInfo.Height.Value = "0.0";
            }

            if (float.TryParse(pkgInfo.Kg.Value, nstyles, System.Globalization.CultureInfo.InvariantCulture, out kg))
            {
                request.Kg = kg;
            } else
            {
                Utils.Log(Level.ERROR, "Barcode info failed to parse Kg");
            }
            if (float.TryParse(pkgInfo.Length.Value, nstyles, System.Globalization.CultureInfo.InvariantCulture, out length))
            {
                // A length of "250" cm parses to 250 and is sent as 2.5 m.
                request.Length = length / 100f; // cm to m
            }
            else
            {
                Utils.Log(Level.ERROR, "Barcode info failed to parse Length");
            }
            if (float.TryParse(pkgInfo.Width.Value, nstyles, System.Globalization.CultureInfo.InvariantCulture, out width))
            {
                request.Width = width / 100f; // cm to m
            }
            else
            {
                Utils.Log(Level.ERROR, "Barcode info failed to parse width");
            }
            if (float.TryParse(pkgInfo.Height.Value, nstyles, System.Globalization.CultureInfo.InvariantCulture, out height))
            {
                request.Height = height / 100f; // cm to m
            }
            else
            {
                Utils.Log(Level.ERROR, "Barcode info failed to parse height");
            }

            var msg = new System.Text.StringBuilder();
            // The caps apply after conversion, so a length of "12000" cm becomes 120 m, is capped
            // to 100 and adds a line to the message.
            if (request.Kg > 1000000)
            {
                request.Kg = 1000000;
                msg.Append("Paino ylittää maximi raja-arvon, muutettu maksimi arvoon 1000000\n");
            }
            if (request.Length > 100)
            {
                request.Length = 100;
                msg.Append("Pituus ylittää maximi raja-arvon, muutettu maksimi arvoon 100\n");
            }

			if (request.Width > 100)
			{
				request.Width = 100;
				msg.Append("Leveys ylittää maximi raja-arvon, muutettu maksimi arvoon 100\n");
			}
			if (request.Height > 100)
			{
				request.Height = 100;
				msg.Append("Korkeus ylittää maximi raja-arvon, muutettu maksimi arvoon 100\n");
			}

			// The package type code is found by matching the displayed name against the loaded
			// type list; a missing list or name leaves the code unset.
			var pkgType = TrmUnitLoadMngr.GetPkgTypes()?.FirstOrDefault(t => t.Name == pkgInfo.PackageType.Value);
            if (pkgType != null)
            {
                request.PackageTypeCode = pkgType.TypeCode;
            }
            else
            {
                Utils.Log(Level.ERROR, "Barcode typecode not found for pkgInfo.PackageType.Value");
            }
            // Separate handling is sent only when the user set it, so the request never carries an
            // explicit false.
            if (BarCodeInfo.SeparateHandlingUserSet == true)
            {
                request.SeparateHandling = BarCodeInfo.SeparateHandlingUserSet;
            }
            return (msg.ToString(), request);
        }

        /// <summary>
        /// Sends the properties for the Ident stored by the most recent FetchAndShowInfo or
        /// DebugTest.
        /// </summary>
        internal async Task<(System.Net.HttpStatusCode status, System.Net.Http.HttpResponseMessage content)> Save(RequestParcelProperties rpp)
        {
            return await BackendManager.SendParcelProperties(rpp, Ident);
        }
    }
}

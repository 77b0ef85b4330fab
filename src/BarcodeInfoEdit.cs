/*
 * Backs an InfoDataFragment where a parcel's weight, dimensions, package type and
 * separate-handling flag are edited. SaveState takes a reflection-built snapshot of the field
 * values, and IsChanged compares the current values with it. ConfirmReady and ConfirmCancel show a
 * yes/no dialog only when something changed, then dismiss the fragment. Save copies the edited
 * values into Data, asks the BarcodeInfoMngr to check them and build a request, sends it, and
 * reports the outcome in a toast. Data and Fragment must be assigned before any of these methods
 * run.
 */
using Android.Content;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.Managers;
using CalvaTo.NLog;
using CalvaTo.utils;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using static CalvaTo.JsonModels.RequestDeliversParcel;

namespace CalvaTo
{
	public class BarcodeInfoEdit : UiInfo
	{
		/// <summary>
		/// Stays null until SaveState is called, so IsChanged returns true before the first
		/// snapshot.
		/// </summary>
		private string stateString;
		/// <summary>
		/// Save writes the edited values into this object.
		/// </summary>
		internal BarcodeInfo Data;
		private BarcodeInfoMngr barcodeInfoMngr;

		public BarcodeInfoEdit(BarcodeInfoMngr barcodeInfoMngr)
		{
			this.barcodeInfoMngr = barcodeInfoMngr;
		}

		public InfoDataFragment<BarcodeInfoEdit> Fragment { get; set; }
		public InfoField Barcode { get; set; } = new InfoField { Name = "Kollikoodi", Value = null };
		public InfoField Weight { get; set; } = new InfoField { Name = "Paino", Value = null, Editable = true, Unit = "Kg", NumberFormat = true };
		public InfoField Lenght { get; set; } = new InfoField { Name = "Pituus", Value = null, Editable = true, Unit = "cm", NumberFormat = true };
		public InfoField Width { get; set; } = new InfoField { Name = "Leveys", Value = null, Editable = true, Unit = "cm", NumberFormat = true };
		public InfoField Height { get; set; } = new InfoField { Name = "Korkeus", Value = null, Editable = true, Unit = "cm", NumberFormat = true };
		public Selection<JsonPackageType> BarcodePackageType { get; set; }
		  = new Selection<JsonPackageType> { Name = "Alustatyyppi", Value = null, Editable = true, Unit = "" };
		public CheckField SeparateHandle { get; set; } = new CheckField { Name = "Erilliskäsiteltävä", Editable = true };


		public void SaveState()
		{
			stateString = StateToString();
		}

		public bool IsChanged()
		{
			return !StateToString().Equals(stateString);
		}

		/// <summary>
		/// Walks the public properties by reflection and keeps only those whose value is an
		/// InfoField, including Selection and CheckField subclasses. Fragment is skipped, and so is
		/// Data, because it is a field and not a property. A CheckField adds its Checked flag
		/// rather than its Value, for example "Weight:12.5\n" followed by "SeparateHandle:True".
		/// </summary>
		public string StateToString()
		{
			var props = GetType().GetProperties();
			StringBuilder sb = new StringBuilder();
			foreach (var prop in props)
			{
				if (prop.GetValue(this) is InfoField field)
				{
					if (field is CheckField cb)
					{
						sb.Append(prop.Name + ":" + cb.Checked.ToString());
					}
					else
					{
						sb.Append(prop.Name + ":" + field.Value + "\n");
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// If the user answers yes, the fragment closes right after Save starts, because the async
		/// void Save is not awaited. A no answer keeps the fragment open.
		/// </summary>
		public void ConfirmReady()
		{
			if (IsChanged())
			{
				YesNoDialog dlg = new YesNoDialog(
				title: "",
				message: "Tallennetaanko muutokset",
				yesSelected: delegate (object senderAlert, DialogClickEventArgs args)
				{
					Save();
					Fragment.Dismiss();
				},
				noselected: delegate (object senderAlert, DialogClickEventArgs args)
				{
					return;
				},
				(Android.App.Activity)Fragment.Activity);
				dlg.Show();
				return;
			}
			Fragment.Dismiss();
		}

		/// <summary>
		/// A yes answer drops the edits by closing the fragment without calling Save.
		/// </summary>
		public void ConfirmCancel()
		{
			if (IsChanged())
			{
				YesNoDialog dlg = new YesNoDialog(
						title: "",
						message: "Haluatko hylätä tekemäsi muutokset?",
						yesSelected: delegate (object senderAlert, DialogClickEventArgs args)
						{
							Fragment.Dismiss();
						},
						noselected: delegate (object senderAlert, DialogClickEventArgs args)
						{
							return;
						},
						(Android.App.Activity)Fragment.Activity);
				dlg.Show();
				return;
			}
			Fragment.Dismiss();
		}

		/// <summary>
		/// The values are copied into Data and the additional-services text is updated before the
		/// manager builds the request. A warning only shows a toast and does not stop the save.
		/// </summary>
		private async void Save()
		{
			Data.PackageInfo.PackageType.Value = BarcodePackageType.Value;
			Data.PackageInfo.Kg.Value = Weight.Value;
			Data.PackageInfo.Length.Value = Lenght.Value;
			Data.PackageInfo.Width.Value = Width.Value;
			Data.PackageInfo.Height.Value = Height.Value;
			UpdateAdditionalServicesTxt();
			(string warning, RequestParcelProperties props) = barcodeInfoMngr.CheckValuesAndBuildRequest();
			if (!string.IsNullOrWhiteSpace(warning))
			{
				Toast.MakeText(Utils.GetValidActivity(), warning, ToastLength.Long).Show();
			}
			(HttpStatusCode code, HttpResponseMessage resp) = await barcodeInfoMngr.Save(props);
			// Success depends only on IsSuccessStatusCode. The status code is used just for the
			// error log.
			if (resp.IsSuccessStatusCode)
			{
				Toast.MakeText(Utils.GetValidActivity(), "Tiedot tallennettu palvelimelle", ToastLength.Short).Show();
			}
			else
			{
				Toast.MakeText(Utils.GetValidActivity(), "Tallennus epäonnistui: " + resp.ReasonPhrase, ToastLength.Long).Show();
				Utils.Log(Level.ERROR, $"Save failed: {code} {resp.ReasonPhrase}");
			}
		}

		/// <summary>
		/// Runs only when the checkbox is both enabled and checked. It appends the
		/// separate-handling label after any existing text with a comma and newline, or uses the
		/// label alone when the existing text is blank. It refreshes the bound TextView if there is
		/// one and sets both flags on Data.
		/// </summary>
		private void UpdateAdditionalServicesTxt()
		{
			if (SeparateHandle.Enabled && SeparateHandle.Checked)
			{
				SeparateHandle.Checked = SeparateHandle.Checked;
				string txt = (string.IsNullOrWhiteSpace(Data.AdditionalServices.Value) ? "" : Data.AdditionalServices.Value + ",\n") + "SPT Erilliskäsiteltävä";
				Data.AdditionalServices.Value = txt;
				if (Data.AdditionalServices.View is TextView view)
				{
					view.Text = txt;
				}
				Data.SeparateHandlingUserSet = true;
				Data.SeparateHandlingOriginal = true;
			}
		}
	}
}

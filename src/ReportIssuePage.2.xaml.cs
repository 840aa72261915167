using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using Obdero.ErpShared.Enums;
using Obdero.WebAPI.DTO.Images;
using System.Text.Json;
using CommunityToolkit.Maui.Converters;

namespace WelveRio;

public partial class ReportIssuePage : ContentPage
{
	// Builds one section cell for each item of the list
	private sealed class SectionTemplateLoader
	{
        internal object? LoadDataTemplate()
		{
			// A fresh cell on every call, since one view instance cannot sit in several list rows.
			SectionViewCell result = new SectionViewCell(); return result;
		}
	}
}

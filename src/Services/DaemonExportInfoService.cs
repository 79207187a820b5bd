/*
 * Builds a one-sheet workbook that describes selected virtual hosts, their running app hosts and
 * the daemon instances on them, optionally with those daemons' settings, and returns it as XLSX or
 * PDF in a memory stream. ExportAsync walks the data from virtual host to app host to daemon,
 * resolving each level through GetVirtualHostAsync, GetAppHostConfigAsync and the interaction
 * service. It writes one block per item through the ExportInfoFileRow overloads. Each overload
 * finds its start row from the sheet's last occupied cell, so blocks land in the order they are
 * written. A failed lookup is logged and skips that item.
 */
using Aspose.Cells;

using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System.Drawing;

using Range = Aspose.Cells.Range;

namespace Briraria.Platform.Daemon.Services
{
	public class DaemonExportInfoService : IDaemonExportInfoService
	{
		private IAppHostService _appHostService;
		private IDaemonConfigurationService _configurationService;
		private IDaemonInteractionService _interactionService;
		private ILogger<DaemonExportInfoService> _logger;
		private IServiceScopeFactory _scopeFactory;

		public DaemonExportInfoService(ILogger<DaemonExportInfoService> logger, IServiceScopeFactory scopeFactory)
		{
			_logger = logger;
			_scopeFactory = scopeFactory;
			// These three services come from the static DaemonServiceProvider rather than the
			// constructor, while the scope factory is kept for the per-call settings context in
			// GetDaemonCfg.
			_appHostService = DaemonServiceProvider.GetRequiredService<IAppHostService>();
			_configurationService = DaemonServiceProvider.GetRequiredService<IDaemonConfigurationService>();
			_interactionService = DaemonServiceProvider.GetRequiredService<IDaemonInteractionService>();

			// Applies the Aspose.Cells license before this service creates any workbook.
			Briraria.Platform.ThirdParty.AsposeLicense.SetAsposeLicense.CellsLicense();
		}

		public async Task<MemoryStream> ExportAsync(ExportInfoVM data)
		{
			try
			{
				var workbook = new Workbook();
				Worksheet worksheet = workbook.Worksheets[0];
				Cells cells = worksheet.Cells;
				// A single bold style with a solid light-gray fill, shared by every header row the
				// overloads write.
				Style cellStyle = workbook.CreateStyle();
				cellStyle.Font.IsBold = true;
				cellStyle.Pattern = BackgroundType.Solid;
				cellStyle.ForegroundColor = Color.LightGray;

				foreach (VirtualHostInfo exportVirtHost in data.VirtualHosts)
				{
					// A null result covers both an unknown id and a failed lookup, since
					// GetVirtualHostAsync catches its own exceptions.
					IAppHostVirtual virtualHost = await GetVirtualHostAsync(exportVirtHost.VirtualHostId);
					if (virtualHost is null)
					{
						_logger.LogInformation("Не обнаружен выбранный домен для выгрузки информации");
						continue;
					}

					ExportInfoFileRow(cells, cellStyle, virtualHost.DisplayName);

					foreach (long appHostId in exportVirtHost.AppHostsId)
					{
						// Gathers the matching daemons of all requested types for this app host
						// first, so they are written together after the host block.
						List<DaemonInfoVM>? appHostDaemons = new();

						IAppHostConfig? appHostConfig = await GetAppHostConfigAsync(appHostId);
						if (appHostConfig is null)
						{
							_logger.LogWarning($"Не обнаружены конфигурации хоста {appHostId}");
							continue;
						}

						// A host whose URL can't be resolved is skipped before its block is
						// written, so it leaves no rows in the sheet.
						if (string.IsNullOrEmpty(await _interactionService.GetHostUrlAsync(appHostId)))
						{
							_logger.LogWarning($"Не удалось определить URL хоста {appHostId}");
							continue;
						}

						ExportInfoFileRow(cells, cellStyle, appHostConfig);

						foreach (DaemonTypeInfo exportDaemon in data.Daemons)
						{
							IEnumerable<DaemonInfoVM>? daemons = await _interactionService.GetAllDaemonInstancesFromHostAsync(appHostId, exportDaemon.TypeName);
							if (daemons.Any() == false)
							{
								_logger.LogInformation($"ФЗ \"{exportDaemon.TypeName}\" не обнаружены на {virtualHost.DisplayName} хост {appHostId}");
								continue;
							}

							// Keeps only instances whose profile is among the requested ones and
							// which belong to the current virtual host. With profiles {"A"}, an
							// instance with profile "B" is dropped. AddRange enumerates the filter
							// right away.
							daemons = daemons.Where(d => exportDaemon.Profiles.Any(profile => profile == d.DaemonInstance.ConfigProfile) && d.DaemonInstance.VirtualHostInstanceId == exportVirtHost.VirtualHostId);
							appHostDaemons.AddRange(daemons);
						}

						foreach (DaemonInfoVM daemon in appHostDaemons)
						{
							ExportInfoFileRow(cells, cellStyle, daemon);
							if (data.UseDaemonSettings)
							{
								// Default settings are looked up under instance "Default" by the
								// default config type. Current settings use the job config type
								// and the daemon's own profile. A null list writes no block.
								List<IAppSettings>? defaultConfig = GetDaemonCfg(daemon.DaemonInstance.DefaultConfigTypeName, "Default");
								List<IAppSettings>? currentConfig = GetDaemonCfg(daemon.DaemonInstance.JobConfigTypeName, daemon.DaemonInstance.ConfigProfile);
								if (defaultConfig != null)
								{
									ExportInfoFileRow(cells, cellStyle, defaultConfig);
								}

								if (currentConfig != null)
								{
									ExportInfoFileRow(cells, cellStyle, currentConfig);
								}

							}
						}
					}
				}
				return GetExportMemoryStream(workbook, data.ExportFormat);
			}
			catch (Exception exception)
			{
				// Any exception aborts the whole export and returns null instead of a partial
				// workbook.
				_logger.LogError("Ошибка выгрузки информации: {0}", exception);
				return null;
			}
		}

		public async Task<IAppHostConfig?> GetAppHostConfigAsync(long hostIsn)
		{
			try
			{
				IEnumerable<IAppHostConfig> hostConfigs = await _appHostService.GetRunningAppHostConfigsAsync();
				// An empty list throws into the catch below, so that case also ends in null.
				if (!hostConfigs.Any() || hostConfigs.Count() == 0)
					throw new Exception("Не обнаружено конфигураций физических хостов");

				// Several configs may share an instance id. Ordering by CreatedAt and taking the
				// last picks the newest one, or null if none match.
				return hostConfigs.Where(cfg => cfg.IsnAppHostInstance == hostIsn)
								  .OrderBy(cfg => cfg.CreatedAt)
								  .LastOrDefault();
			}
			catch (Exception exception)
			{
				_logger.LogError($"Ошибка в получении конфигураций хостов: {exception}");
				return null;
			}
		}

		public async Task<IAppHostVirtual?> GetVirtualHostAsync(long hostIsn)
		{
			try
			{
				IEnumerable<IAppHostVirtual> virtualHosts = await _appHostService.GetListAppHostsAsync();
				if (!virtualHosts.Any() || virtualHosts.Count() == 0)
					throw new Exception("Не обнаружено доменов");

				return virtualHosts.FirstOrDefault(host => host.IsnAppHostVirtual == hostIsn);
			}
			catch (Exception exception)
			{
				_logger.LogError($"Ошибка получения информации о доменах: {exception}");
				return null;
			}
		}

		#region Методы для выгрузки
		private void ExportInfoFileRow(Cells cells, Style style, string virtHostName)
		{
			Cell? lastCell = cells.LastCell;
			// Leaves one blank spacer row before each virtual host block. If the last cell is on
			// row 5, the block starts on row 7 and row 6 gets height 40. With no last cell the
			// block starts at row 0 with no spacer.
			int beginRow = lastCell != null ? lastCell.Row + 2 : 0;

			if (beginRow != 0)
				cells.SetRowHeight(beginRow - 1, 40);

			cells[beginRow, 0].PutValue("Виртуальный хост (домен)");
			cells[beginRow, 0].SetStyle(style);
			// The label row and the name row are each merged across columns 0 to 8.
			cells.Merge(beginRow, 0, 1, 9);

			cells[beginRow + 1, 0].PutValue(virtHostName);
			cells.Merge(beginRow + 1, 0, 1, 9);
		}

		private void ExportInfoFileRow(Cells cells, Style style, IAppHostConfig hostConfig)
		{
			Cell? lastCell = cells.LastCell;
			int beginRow = lastCell != null ? lastCell.Row + 1 : 0;

			Range headerRange = cells.CreateRange(beginRow, 0, 1, 4);
			headerRange.Value = new object[]
			{
				"Название хоста",
				"Состояние",
				"Пульс",
				"Статус"
			};

			headerRange.SetStyle(style);
			// Only the header's status cell is widened, across columns 3 to 8. The data row below
			// is not merged.
			cells.Merge(beginRow, 3, 1, 6);

			Range dataRange = cells.CreateRange(beginRow + 1, 0, 1, 4);
			dataRange.Value = new object[]
			{
				hostConfig.AppHostInstance.ComputerName + " - " + hostConfig.AppHostInstance.InstanceName,
				hostConfig.AppHostPulse.Message,
				hostConfig.AppHostPulse.Pulse.ToString(),
				hostConfig.AppHostPulse.Status == StatusType.Active ? "Активный" : "Неактивный"
			};
		}

		private void ExportInfoFileRow(Cells cells, Style style, DaemonInfoVM daemon)
		{
			Cell? lastCell = cells.LastCell;
			int beginRow = lastCell != null ? lastCell.Row + 1 : 0;

			// Daemon blocks start one column in from host blocks. Column 0 of the header row is
			// still styled so the gray band spans the full row.
			Range headerRange = cells.CreateRange(beginRow, 1, 1, 5);
			headerRange.Value = new object[]
			{
				"Нименование группы ФЗ",
				"Техническое наименование ФЗ",
				"Имя",
				"Дата выполнения",
				"Разрешена ли"
			};

			headerRange.SetStyle(style);
			cells[beginRow, 0].SetStyle(style);
			cells.Merge(beginRow, 5, 1, 4);

			Range dataRange = cells.CreateRange(beginRow + 1, 1, 1, 5);
			dataRange.Value = new object[]
			{
				daemon.DaemonInstance.Group,
				daemon.DaemonInstance.TypeName,
				daemon.DaemonInstance.Name,
				daemon.DaemonInstance.LastWorkingDate.ToString(),
				daemon.DaemonInstance.DaemonAllowedType == AllowedType.Allowed ? "Разрешена" : "Неразрешена"
			};
		}

		private void ExportInfoFileRow(Cells cells, Style style, List<IAppSettings> configs)
		{
			Cell? lastCell = cells.LastCell;
			int beginRow = lastCell != null ? lastCell.Row + 1 : 0;
			// The header row stays at beginRow. Each setting then takes the next row: with the
			// header on row 20 and three settings, data fills rows 21 to 23.
			int rowIndex = beginRow;

			Range headerRange = cells.CreateRange(rowIndex, 2, 1, 7);
			headerRange.Value = new object[]
			{
				"Пространство имен",
				"Экземпляр",
				"Имя типа",
				"Свойство",
				"Значение",
				"Тип данных",
				"Дата изменения"
			};

			headerRange.SetStyle(style);
			cells[rowIndex, 0].SetStyle(style);
			cells[rowIndex, 1].SetStyle(style);

			foreach (IAppSettings? config in configs)
			{
				Range dataRange = cells.CreateRange(rowIndex + 1, 2, 1, 7);
				dataRange.Value = new object[]
				{
					config.Namespace,
					config.Instance,
					config.Typename,
					config.Property,
					config.Value,
					config.DataType.ToString(),
					config.Timestamp.ToString()
				};
				rowIndex++;
			}
		}

		/// <summary>
		/// Returns null both for a null type name and when no settings match, and callers treat
		/// both cases alike.
		/// </summary>
		private List<IAppSettings>? GetDaemonCfg(string configFullName, string instance = "Default")
		{
			if (configFullName == null)
				return null;

			using IServiceScope? scope = _scopeFactory.CreateScope();
			IAppSettingsContext? settingsContext = scope.ServiceProvider.GetRequiredService<IAppSettingsContext>();
			// Only the last dot-separated segment is compared, so "A.B.JobCfg" matches settings
			// whose Typename is "JobCfg" in any namespace.
			string typeName = configFullName.Split('.').Last();

			// ToList materializes the rows while the scope and its context are still alive. The
			// using declaration disposes the scope when the method returns.
			List<IAppSettings>? configs = settingsContext.AppSettings
			   .Where(d => d.Instance == instance && d.Typename == typeName)
			   .ToList();

			if (configs.Any() == false)
			{
				_logger.LogInformation("Не найдены настройки ФЗ " + configFullName + " экземляра " + instance);
				return null;
			}

			return configs;
		}

		private MemoryStream GetExportMemoryStream(Workbook workbook, ExportFormat format)
		{
			Worksheet worksheet = workbook.Worksheets[0];
			// Column widths are fitted only after all blocks are written, so they reflect the full
			// content.
			worksheet.AutoFitColumns();
			var stream = new MemoryStream();

			if (format == ExportFormat.Pdf)
			{
				// For PDF output, all columns are kept on one page width and the sheet is printed
				// landscape.
				var saveOption = new PdfSaveOptions
				{
					AllColumnsInOnePagePerSheet = true
				};
				worksheet.PageSetup.Orientation = PageOrientationType.Landscape;
				workbook.Save(stream, saveOption);
			}
			else
			{
				workbook.Save(stream, SaveFormat.Xlsx);
			}
			// Rewinds the stream so the caller reads the saved file from the start.
			stream.Position = 0;
			return stream;
		}
		#endregion
	}
}

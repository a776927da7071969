/*
 * Keeps the program's settings in public fields and moves them to and from one XML file at
 * SettingFile. The file's SaveData root holds a Setting element for options and attribute-less
 * Data elements that hold per-day values under Year, Month and Day children. The constructor only
 * sets defaults. ReadSettings fills the fields from the file, and SaveSettings rebuilds the
 * Setting element while leaving the Data elements in place. ModifySave, ModifyLoad, SaveSyuttaikin
 * and the two delete methods read or edit the per-day tree directly in the file on each call, and
 * the shareable and personal import and export methods copy a subset of the options, or the whole
 * file, to and from other files.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;

namespace EventLogTimesheet
{
    public class SettingsManager
    {
        /// <summary>
        /// Number of leading KyukeiTime slots in use. SaveSettings and ExportShareableSettings
        /// write only the slots below this count, and ReadSettings and ImportShareableSettings set
        /// it to the number of entries they load.
        /// </summary>
        public int NumOfKyukei;
        /// <summary>
        /// Capacity of KyukeiTime; ImportShareableSettings examines at most this many Time entries.
        /// </summary>
        public const int MaxKyukeiTime = 10;
        /// <summary>
        /// Hour and minute held in the WorkingTime element as "H:MM"; for example, hour 8 and
        /// minute 0 are written as "8:00", which is also the constructor's default.
        /// </summary>
        public SyoteiStruct SyoteiTime;
        /// <summary>
        /// Comma-separated event ID list kept as one raw string and stored in the ids attribute of
        /// the Filter element; nothing here splits or checks it.
        /// </summary>
        public string EventIds;
        /// <summary>
        /// Stored in the SaveOldEvent element; ApplyDayDataToItem needs it on before it marks rows
        /// dated before the first kinmu date as old data.
        /// </summary>
        public bool SaveOldEventlogFlg;
        /// <summary>
        /// Fallback for EventIds, used by the constructor, by ReadSettings when the file is
        /// missing, and when the Filter element cannot be read.
        /// </summary>
        public static string DefaultEvIds = "1,12,13,42,6005,6006,6008,6009,7001,7002";

        /// <summary>
        /// Fixed array of value-type slots; an hour or minute of -1, set by the constructor and by
        /// ImportShareableSettings, marks a slot as unset rather than leaving 0.
        /// </summary>
        public KyukeiStruct[] KyukeiTime = new KyukeiStruct[MaxKyukeiTime];
        /// <summary>
        /// Written to the IntervalTime element; ImportShareableSettings accepts only positive
        /// values, while ReadSettings takes any integer.
        /// </summary>
        public int IntervalTime = 1;
        /// <summary>
        /// Stored as the hour attribute of BorderTime and passed to
        /// WorkTimeCalculator.GetKyokaijikanByTime when end times are compared in
        /// ApplyDayDataToItem and stored in SaveSyuttaikin.
        /// </summary>
        public int Kyokaijikan = 7;
        /// <summary>
        /// Stored in StartDate; ImportShareableSettings accepts only 1 to 28, ReadSettings any
        /// integer, and a read failure sets 1.
        /// </summary>
        public int Kaisibi = 1;
        /// <summary>
        /// The enabled attribute of Filter; although the default is true, ReadSettings sets it to
        /// false when the Filter element cannot be read.
        /// </summary>
        public bool EventIdFlg = true;
        /// <summary>
        /// The backColor attribute of DutyRoster, written as "True" or "False".
        /// </summary>
        public bool GridBkColorFlg = true;
        /// <summary>
        /// Number of used ExcelItem slots; GetExcelItemValue and both save methods look only at
        /// these.
        /// </summary>
        public int NumOfExcelItems;
        public const int MaxExcelItem = 20;
        /// <summary>
        /// Names and values written as Item elements inside the Excel element, with at most
        /// MaxExcelItem of them read or written.
        /// </summary>
        public ExcelItemStruct[] ExcelItem = new ExcelItemStruct[MaxExcelItem];
        /// <summary>
        /// Default item names placed in the first two slots by ReadSettings when the file has no
        /// Item elements at all.
        /// </summary>
        public const string ExcelItemDepartment = "所属";
        public const string ExcelItemPersonName = "氏名";
        /// <summary>
        /// The size attribute of the Font element.
        /// </summary>
        public int DgvFontSize = 9;
        /// <summary>
        /// The value of FilterIndex; it is reset to 1 when that element cannot be read and is not
        /// part of the shareable export.
        /// </summary>
        public int FIdxBk = 1;
        /// <summary>
        /// The type attribute of the Custom element; SaveSettings writes Custom only when this is
        /// not blank and stores it trimmed.
        /// </summary>
        public string CustomType = "";
        /// <summary>
        /// Read as doubles but saved truncated to whole numbers; for example, a width of 600.8 is
        /// saved as "600".
        /// </summary>
        public double WindowWidth = 600;   // ウィンドウ幅
        public double WindowHeight = 400;  // ウィンドウ高さ
        /// <summary>
        /// The column attribute of Csv. When it is null, saving writes the built-in header list,
        /// and ReadSettings sets that list when Csv cannot be read.
        /// </summary>
        public string CsvColumn;
        /// <summary>
        /// Value that ReadSettings obtains by passing the License info attribute and this
        /// computer's name to ClassEncrypt.DecryptString; SaveSettings encrypts it again with the
        /// same name, and null means the License element gets no attributes.
        /// </summary>
        public string LicenseKey;
        /// <summary>
        /// Raw comma-separated width list from the Columns element; a built-in list is written when
        /// this is null.
        /// </summary>
        public string ColumnWidths;
        /// <summary>
        /// Path from the Excel file attribute. Each read first resets it to null, and it is saved
        /// only while that path exists on disk.
        /// </summary>
        public string ExcelBaseFile;
        /// <summary>
        /// The value of the Language element; it becomes "" when that element cannot be read.
        /// </summary>
        public string Language = "";
        /// <summary>
        /// When true, SaveSettings returns at once; ModifySave, SaveSyuttaikin, the delete methods
        /// and ImportPersonalSettings still write the file.
        /// </summary>
        public bool SettingNotSave = false;

        /// <summary>
        /// Path that every read and write in this class uses; the constructor sets it.
        /// </summary>
        public string SettingFile { get; set; }

        /// <summary>
        /// Linear search over the used ExcelItem slots. The first slot whose name matches wins, and
        /// both a missing name and a null value give an empty string.
        /// </summary>
        public string GetExcelItemValue(string itemName)
        {
            for (int i = 0; i < NumOfExcelItems; i++)
            {
                if (ExcelItem[i].itemName == itemName)
                {
                    return ExcelItem[i].value ?? "";
                }
            }
            return "";
        }

        /// <summary>
        /// Sets defaults only, without touching the file, so ReadSettings must be called afterwards
        /// to load stored values.
        /// </summary>
        public SettingsManager(string settingFile)
        {
            SettingFile = settingFile;
            EventIds = DefaultEvIds;
            // All MaxKyukeiTime slots are marked unset, not only the first NumOfKyukei.
            for (int i = 0; i < MaxKyukeiTime; i++)
            {
                KyukeiTime[i].startHour = -1;
                KyukeiTime[i].startMinute = -1;
                KyukeiTime[i].endHour = -1;
                KyukeiTime[i].endMinute = -1;
            }
            SyoteiTime.hour = 8;
            SyoteiTime.minute = 0;
        }

        // ------------------------------------------------------------------
        // 設定 読み込み / 保存
        // ------------------------------------------------------------------

        public void ReadSettings()
        {
            // Each setting is read in its own try block. A missing element makes
            // GetElementsByTagName(...)[0] null, and the following attribute access throws, so
            // only that field keeps its current or fallback value while the rest still load.
            XmlDocument doc = new XmlDocument();

            try
            {
                // When the file is missing, the defaults are reset and SaveSettings creates the
                // file before it is loaded. If creating or loading still fails, the method returns
                // without reading anything more.
                if (!File.Exists(SettingFile))
                {
                    SyoteiTime.hour = 8;
                    SyoteiTime.minute = 0;
                    IntervalTime = 1;
                    Kyokaijikan = 7;
                    EventIdFlg = true;
                    EventIds = DefaultEvIds;
                    Kaisibi = 1;
                    SaveSettings();
                }
                doc.Load(SettingFile);
            }
            catch (Exception) { return; }

            XmlElement root = doc.DocumentElement;

            try
            {
                // Only the first Custom element is used; an exception in this block ends the whole
                // read, while the later blocks only skip their own field.
                XmlNodeList nodeList = root.GetElementsByTagName("Custom");
                if (nodeList.Count > 0)
                {
                    XmlNode node = nodeList[0];
                    for (int i = 0; i < node.Attributes.Count; i++)
                    {
                        if (node.Attributes[i].Name == "type")
                            CustomType = node.Attributes[i].Value;
                    }
                }
            }
            catch (Exception) { return; }

            try
            {
                // GetElementsByTagName searches every descendant, so each Time element in the
                // document fills the next KyukeiTime slot in document order, and a Time without
                // start or end still takes a slot. NumOfKyukei is set only after the loop
                // completes.
                int idx = 0;
                XmlNodeList nodeList = root.GetElementsByTagName("Time");
                for (int i = 0; i < nodeList.Count; i++)
                {
                    XmlNode node = nodeList[i];
                    for (int j = 0; j < node.Attributes.Count; j++)
                    {
                        if (node.Attributes[j].Name == "start")
                        {
                            KyukeiTime[idx].startHour = WorkTimeCalculator.GetHour(node.Attributes[j].Value);
                            KyukeiTime[idx].startMinute = WorkTimeCalculator.GetMinute(node.Attributes[j].Value);
                        }
                        else if (node.Attributes[j].Name == "end")
                        {
                            KyukeiTime[idx].endHour = WorkTimeCalculator.GetHour(node.Attributes[j].Value);
                            KyukeiTime[idx].endMinute = WorkTimeCalculator.GetMinute(node.Attributes[j].Value);
                        }
                    }
                    ++idx;
                }
                NumOfKyukei = idx;
            }
            catch (Exception) { }

            try
            {
                // Only the first WorkingTime element is read, and its text is split by
                // WorkTimeCalculator.GetHour and GetMinute.
                XmlNode node = root.GetElementsByTagName("WorkingTime")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "value")
                    {
                        SyoteiTime.hour = WorkTimeCalculator.GetHour(node.Attributes[i].Value);
                        SyoteiTime.minute = WorkTimeCalculator.GetMinute(node.Attributes[i].Value);
                    }
                }
            }
            catch (Exception) { }

            try
            {
                // A missing element or a value that Convert.ToInt32 rejects sets 1.
                XmlNode node = root.GetElementsByTagName("FilterIndex")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "value")
                        FIdxBk = Convert.ToInt32(node.Attributes[i].Value);
                }
            }
            catch (Exception) { FIdxBk = 1; }

            try
            {
                // On failure IntervalTime keeps its current value.
                XmlNode node = root.GetElementsByTagName("IntervalTime")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "value")
                        IntervalTime = Convert.ToInt32(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            try
            {
                // On failure Kyokaijikan keeps its current value.
                XmlNode node = root.GetElementsByTagName("BorderTime")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "hour")
                        Kyokaijikan = Convert.ToInt32(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            try
            {
                // A missing element or a non-numeric value sets 1.
                XmlNode node = root.GetElementsByTagName("StartDate")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "value")
                        Kaisibi = Convert.ToInt32(node.Attributes[i].Value);
                }
            }
            catch (Exception) { Kaisibi = 1; }

            try
            {
                // ExcelBaseFile is cleared first, so a file without an Excel element or file
                // attribute leaves it null. Item elements are read from anywhere in the document,
                // capped at MaxExcelItem, and those without a name attribute are skipped without
                // taking a slot.
                ExcelBaseFile = null;
                XmlNode excelNode = root.GetElementsByTagName("Excel")[0];
                for (int i = 0; excelNode != null && i < excelNode.Attributes.Count; i++)
                {
                    if (excelNode.Attributes[i].Name == "file")
                        ExcelBaseFile = excelNode.Attributes[i].Value;
                }
                XmlNodeList nodeList = root.GetElementsByTagName("Item");
                NumOfExcelItems = 0;
                for (int j = 0; j < nodeList.Count; j++)
                {
                    if (j >= MaxExcelItem) break;
                    XmlNode itemNode = nodeList[j];
                    string itemName = null, value = null;
                    for (int i = 0; i < itemNode.Attributes.Count; i++)
                    {
                        if (itemNode.Attributes[i].Name == "name")
                            itemName = itemNode.Attributes[i].Value;
                        else if (itemNode.Attributes[i].Name == "value")
                            value = itemNode.Attributes[i].Value;
                    }
                    if (itemName != null)
                    {
                        ExcelItem[NumOfExcelItems].itemName = itemName;
                        ExcelItem[NumOfExcelItems].value = value;
                        NumOfExcelItems++;
                    }
                }
                // The two default names are filled in only when there are no Item elements at all;
                // if Item elements exist but none has a name, NumOfExcelItems stays 0.
                if (nodeList.Count == 0)
                {
                    ExcelItem[0].itemName = ExcelItemDepartment;
                    ExcelItem[0].value = "";
                    ExcelItem[1].itemName = ExcelItemPersonName;
                    ExcelItem[1].value = "";
                    NumOfExcelItems = 2;
                }
            }
            catch (Exception) { }

            try
            {
                // A missing Csv element or column attribute sets the built-in header list.
                XmlNode node = root.GetElementsByTagName("Csv")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "column")
                        CsvColumn = node.Attributes[i].Value;
                }
            }
            catch (Exception) { CsvColumn = "日付,出勤時間,退勤時間"; }

            try
            {
                // Convert.ToBoolean accepts the "True" and "False" text that bool.ToString writes
                // in SaveSettings; other text throws and keeps the current value.
                XmlNode node = root.GetElementsByTagName("DutyRoster")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "backColor")
                        GridBkColorFlg = Convert.ToBoolean(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            // ウィンドウサイズ
            try
            {
                // Width and height are read independently, so one missing attribute leaves that
                // size at its current value.
                XmlNode node = root.GetElementsByTagName("Window")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "width")
                        WindowWidth = Convert.ToDouble(node.Attributes[i].Value);
                    else if (node.Attributes[i].Name == "height")
                        WindowHeight = Convert.ToDouble(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            // フォントサイズ
            try
            {
                // A non-numeric size throws and keeps the current font size.
                XmlNode node = root.GetElementsByTagName("Font")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "size")
                        DgvFontSize = Convert.ToInt32(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            // 列幅
            try
            {
                // The indexer gives null for a missing width attribute; the access that follows
                // throws, and ColumnWidths keeps its current value.
                XmlNode node = root.GetElementsByTagName("Columns")[0];
                ColumnWidths = node.Attributes["width"].Value;
            }
            catch (Exception) { }

            try
            {
                // The fallback both disables the filter and restores the default ID list.
                XmlNode node = root.GetElementsByTagName("Filter")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "enabled")
                        EventIdFlg = Convert.ToBoolean(node.Attributes[i].Value);
                    else if (node.Attributes[i].Name == "ids")
                        EventIds = node.Attributes[i].Value;
                }
            }
            catch (Exception) { EventIdFlg = false; EventIds = DefaultEvIds; }

            try
            {
                // On failure SaveOldEventlogFlg keeps its current value.
                XmlNode node = root.GetElementsByTagName("SaveOldEvent")[0];
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    if (node.Attributes[i].Name == "enabled")
                        SaveOldEventlogFlg = Convert.ToBoolean(node.Attributes[i].Value);
                }
            }
            catch (Exception) { }

            try
            {
                // A missing element sets Language to "".
                XmlNode nodeLang = root.GetElementsByTagName("Language")[0];
                for (int i = 0; i < nodeLang.Attributes.Count; i++)
                {
                    if (nodeLang.Attributes[i].Name == "value")
                        Language = nodeLang.Attributes[i].Value;
                }
            }
            catch (Exception) { Language = ""; }

            // The info text is decrypted with this computer's name, the same name SaveSettings
            // passes to EncryptString; any exception leaves LicenseKey null.
            string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            try
            {
                XmlNode node4 = root.GetElementsByTagName("License")[0];
                for (int i = 0; i < node4.Attributes.Count; i++)
                {
                    if (node4.Attributes[i].Name == "info")
                    {
                        string inforKey = node4.Attributes[i].Value;
                        LicenseKey = ClassEncrypt.DecryptString(inforKey, computerName);
                    }
                }
            }
            catch (Exception) { LicenseKey = null; }
        }

        /// <summary>
        /// Rebuilds the first Setting element from the fields and saves. Other content of an
        /// existing file, such as the Data elements written by ModifySave, is loaded and written
        /// back untouched. Any exception, including a load failure on a malformed file, is reported
        /// in a warning MessageBox instead of being thrown.
        /// </summary>
        public void SaveSettings()
        {
            if (SettingNotSave) return;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root;
                XmlNode setting;

                // The Setting element is looked up anywhere in the document and is added under the
                // root when the file lacks one; a new file gets an XML declaration, a SaveData
                // root and an empty Setting.
                if (File.Exists(SettingFile))
                {
                    doc.Load(SettingFile);
                    root = doc.DocumentElement;
                    XmlNodeList settingNodes = doc.GetElementsByTagName("Setting");
                    if (settingNodes.Count > 0)
                    {
                        setting = settingNodes[0];
                    }
                    else
                    {
                        setting = doc.CreateElement("Setting");
                        root.AppendChild(setting);
                    }
                }
                else
                {
                    XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.AppendChild(dec);
                    root = doc.CreateElement("SaveData");
                    doc.AppendChild(root);
                    setting = doc.CreateElement("Setting");
                    root.AppendChild(setting);
                }

                // RemoveAll drops every child and attribute of Setting, so any element not rebuilt
                // below is lost on each save.
                setting.RemoveAll();

                if (!string.IsNullOrWhiteSpace(CustomType))
                {
                    XmlElement custom = doc.CreateElement("Custom");
                    XmlAttribute customAttr = doc.CreateAttribute("type");
                    customAttr.Value = CustomType.Trim();
                    custom.Attributes.Append(customAttr);
                    setting.AppendChild(custom);
                }

                // Minutes are zero-padded and hours are not; for example, hour 12 and minute 5
                // become "12:05", and hour 9 and minute 30 become "9:30". ReadSettings reads them
                // back through its Time element search.
                XmlElement kyukei = doc.CreateElement("BreakTime");
                for (int i = 0; i < NumOfKyukei; i++)
                {
                    XmlNode time = doc.CreateElement("Time");
                    XmlAttribute timeStart = doc.CreateAttribute("start");
                    XmlAttribute timeEnd = doc.CreateAttribute("end");
                    timeStart.Value = $"{KyukeiTime[i].startHour}:{KyukeiTime[i].startMinute:00}";
                    timeEnd.Value = $"{KyukeiTime[i].endHour}:{KyukeiTime[i].endMinute:00}";
                    time.Attributes.Append(timeStart);
                    time.Attributes.Append(timeEnd);
                    kyukei.AppendChild(time);
                }

                // Uses the same H:MM form as the break times.
                XmlElement work = doc.CreateElement("WorkingTime");
                XmlAttribute workValue = doc.CreateAttribute("value");
                workValue.Value = $"{SyoteiTime.hour}:{SyoteiTime.minute:00}";
                work.Attributes.Append(workValue);

                XmlElement filterIndex = doc.CreateElement("FilterIndex");
                XmlAttribute filterIndexValue = doc.CreateAttribute("value");
                filterIndexValue.Value = FIdxBk.ToString();
                filterIndex.Attributes.Append(filterIndexValue);

                XmlElement interval = doc.CreateElement("IntervalTime");
                XmlAttribute intervalValue = doc.CreateAttribute("value");
                intervalValue.Value = IntervalTime.ToString();
                interval.Attributes.Append(intervalValue);

                XmlElement kyokai = doc.CreateElement("BorderTime");
                XmlAttribute kyokaiHour = doc.CreateAttribute("hour");
                kyokaiHour.Value = Kyokaijikan.ToString();
                kyokai.Attributes.Append(kyokaiHour);

                XmlElement kaisiHi = doc.CreateElement("StartDate");
                XmlAttribute kaisiHiValue = doc.CreateAttribute("value");
                kaisiHiValue.Value = Kaisibi.ToString();
                kaisiHi.Attributes.Append(kaisiHiValue);

                // File.Exists returns false for null or for a path that no longer exists. In that
                // case the file attribute is omitted, and the next ReadSettings leaves
                // ExcelBaseFile null.
                XmlElement excel = doc.CreateElement("Excel");
                if (File.Exists(ExcelBaseFile))
                {
                    XmlAttribute fileName = doc.CreateAttribute("file");
                    fileName.Value = ExcelBaseFile ;
                    excel.Attributes.Append(fileName);
                }

                // Item elements are nested inside Excel, which is where ReadSettings finds them by
                // name.
                for (int i = 0; i < NumOfExcelItems; i++)
                {
                    if (i >= MaxExcelItem) break;
                    XmlNode item = doc.CreateElement("Item");
                    XmlAttribute itemName = doc.CreateAttribute("name");
                    XmlAttribute itemValue = doc.CreateAttribute("value");
                    itemName.Value = ExcelItem[i].itemName;
                    itemValue.Value = ExcelItem[i].value;
                    item.Attributes.Append(itemName);
                    item.Attributes.Append(itemValue);
                    excel.AppendChild(item);
                }

                XmlElement csv = doc.CreateElement("Csv");
                XmlAttribute csvColumn = doc.CreateAttribute("column");
                // Writing the default when the field is null keeps the Csv element present in
                // every saved file.
                csvColumn.Value = CsvColumn ?? "日付,出勤時間,退勤時間";
                csv.Attributes.Append(csvColumn);

                XmlElement gridBkColor = doc.CreateElement("DutyRoster");
                XmlAttribute gridBkColorValue = doc.CreateAttribute("backColor");
                gridBkColorValue.Value = GridBkColorFlg.ToString();
                gridBkColor.Attributes.Append(gridBkColorValue);

                XmlElement window = doc.CreateElement("Window");
                XmlAttribute winWidth = doc.CreateAttribute("width");
                // The cast truncates toward zero, dropping any fractional part of the size.
                winWidth.Value = ((int)WindowWidth).ToString();
                window.Attributes.Append(winWidth);
                XmlAttribute winHeight = doc.CreateAttribute("height");
                winHeight.Value = ((int)WindowHeight).ToString();
                window.Attributes.Append(winHeight);

                XmlElement font = doc.CreateElement("Font");
                XmlAttribute fontSizeAttr = doc.CreateAttribute("size");
                fontSizeAttr.Value = DgvFontSize.ToString();
                font.Attributes.Append(fontSizeAttr);

                XmlElement colWidths = doc.CreateElement("Columns");
                XmlAttribute colWidthsAttr = doc.CreateAttribute("width");
                // The built-in width list is written while ColumnWidths is still null.
                colWidthsAttr.Value = ColumnWidths ?? "30,50,30,55,55,55,55";
                colWidths.Attributes.Append(colWidthsAttr);

                XmlElement filter = doc.CreateElement("Filter");
                XmlAttribute filterFlg = doc.CreateAttribute("enabled");
                filterFlg.Value = EventIdFlg.ToString();
                filter.Attributes.Append(filterFlg);
                XmlAttribute filterIds = doc.CreateAttribute("ids");
                // A null list is written as an empty attribute, and surrounding spaces are
                // trimmed.
                filterIds.Value = (EventIds ?? "").Trim();
                filter.Attributes.Append(filterIds);

                XmlElement saveOldEvent = doc.CreateElement("SaveOldEvent");
                XmlAttribute saveOldEventFlg = doc.CreateAttribute("enabled");
                saveOldEventFlg.Value = SaveOldEventlogFlg.ToString();
                saveOldEvent.Attributes.Append(saveOldEventFlg);

                // The License element is always written, but it gets username and info attributes
                // only when LicenseKey is set. Info holds LicenseKey encrypted with this
                // computer's name, which ReadSettings uses to decrypt it.
                string user = Environment.GetEnvironmentVariable("USERNAME");
                string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
                XmlElement license = doc.CreateElement("License");
                if (LicenseKey != null)
                {
                    XmlAttribute userValue = doc.CreateAttribute("username");
                    userValue.Value = user;
                    license.Attributes.Append(userValue);
                    XmlAttribute infoValue = doc.CreateAttribute("info");
                    infoValue.Value = ClassEncrypt.EncryptString(LicenseKey, computerName);
                    license.Attributes.Append(infoValue);
                }

                // Children are appended in a fixed order, with Custom first when present and
                // License last. ReadSettings looks elements up by name, so the order affects only
                // the file's layout.
                setting.AppendChild(kyukei);
                setting.AppendChild(work);
                setting.AppendChild(filterIndex);
                setting.AppendChild(interval);
                setting.AppendChild(kyokai);
                setting.AppendChild(kaisiHi);
                setting.AppendChild(excel);
                setting.AppendChild(csv);
                setting.AppendChild(gridBkColor);
                setting.AppendChild(window);
                setting.AppendChild(font);
                setting.AppendChild(colWidths);
                setting.AppendChild(filter);
                setting.AppendChild(saveOldEvent);
                XmlElement langEl = doc.CreateElement("Language");
                XmlAttribute langAttr = doc.CreateAttribute("value");
                langAttr.Value = Language ?? "";
                langEl.Attributes.Append(langAttr);
                setting.AppendChild(langEl);
                setting.AppendChild(license);
                doc.Save(SettingFile);
            }
            catch (Exception ex)
            {
                // The message combines the resource text with the exception message, and the save
                // is abandoned without retrying.
                MessageBox.Show(Properties.Resources.ErrorSettingsSave + "\n\n" + ex.Message, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes a new file holding only the options meant to be shared, under an
        /// EvLogSharedSettings root with a version attribute. Window, Font, Columns, FilterIndex,
        /// DutyRoster, Custom, Language, the Excel file attribute and License are left out, and
        /// exceptions from the save are not caught.
        /// </summary>
        public void ExportShareableSettings(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(dec);
            XmlElement root = doc.CreateElement("EvLogSharedSettings");
            XmlAttribute versionAttr = doc.CreateAttribute("version");
            versionAttr.Value = "1.0";
            root.Attributes.Append(versionAttr);
            doc.AppendChild(root);

            XmlElement setting = doc.CreateElement("Setting");
            root.AppendChild(setting);

            // BreakTime
            XmlElement kyukei = doc.CreateElement("BreakTime");
            // Break times use the same H:MM form as SaveSettings, so ImportShareableSettings can
            // split them on the colon.
            for (int i = 0; i < NumOfKyukei; i++)
            {
                XmlNode time = doc.CreateElement("Time");
                XmlAttribute timeStart = doc.CreateAttribute("start");
                XmlAttribute timeEnd = doc.CreateAttribute("end");
                timeStart.Value = $"{KyukeiTime[i].startHour}:{KyukeiTime[i].startMinute:00}";
                timeEnd.Value = $"{KyukeiTime[i].endHour}:{KyukeiTime[i].endMinute:00}";
                time.Attributes.Append(timeStart);
                time.Attributes.Append(timeEnd);
                kyukei.AppendChild(time);
            }
            setting.AppendChild(kyukei);

            // WorkingTime
            XmlElement work = doc.CreateElement("WorkingTime");
            XmlAttribute workValue = doc.CreateAttribute("value");
            workValue.Value = $"{SyoteiTime.hour}:{SyoteiTime.minute:00}";
            work.Attributes.Append(workValue);
            setting.AppendChild(work);

            // IntervalTime
            XmlElement interval = doc.CreateElement("IntervalTime");
            XmlAttribute intervalValue = doc.CreateAttribute("value");
            intervalValue.Value = IntervalTime.ToString();
            interval.Attributes.Append(intervalValue);
            setting.AppendChild(interval);

            // BorderTime
            XmlElement kyokai = doc.CreateElement("BorderTime");
            XmlAttribute kyokaiHour = doc.CreateAttribute("hour");
            kyokaiHour.Value = Kyokaijikan.ToString();
            kyokai.Attributes.Append(kyokaiHour);
            setting.AppendChild(kyokai);

            // StartDate
            XmlElement kaisiHi = doc.CreateElement("StartDate");
            XmlAttribute kaisiHiValue = doc.CreateAttribute("value");
            kaisiHiValue.Value = Kaisibi.ToString();
            kaisiHi.Attributes.Append(kaisiHiValue);
            setting.AppendChild(kaisiHi);

            // Excel items (names only, no values)
            XmlElement excel = doc.CreateElement("Excel");
            // Item names are exported but every value is written empty, so personal item values
            // stay on this computer.
            for (int i = 0; i < NumOfExcelItems; i++)
            {
                if (i >= MaxExcelItem) break;
                XmlNode item = doc.CreateElement("Item");
                XmlAttribute itemName = doc.CreateAttribute("name");
                XmlAttribute itemValue = doc.CreateAttribute("value");
                // A null name is written as an empty attribute, which ImportShareableSettings then
                // skips.
                itemName.Value = ExcelItem[i].itemName ?? "";
                itemValue.Value = "";
                item.Attributes.Append(itemName);
                item.Attributes.Append(itemValue);
                excel.AppendChild(item);
            }
            setting.AppendChild(excel);

            // Csv
            XmlElement csv = doc.CreateElement("Csv");
            XmlAttribute csvColumn = doc.CreateAttribute("column");
            csvColumn.Value = CsvColumn ?? "日付,出勤時間,退勤時間";
            csv.Attributes.Append(csvColumn);
            setting.AppendChild(csv);

            // Filter
            XmlElement filter = doc.CreateElement("Filter");
            XmlAttribute filterFlg = doc.CreateAttribute("enabled");
            filterFlg.Value = EventIdFlg.ToString();
            filter.Attributes.Append(filterFlg);
            XmlAttribute filterIds = doc.CreateAttribute("ids");
            filterIds.Value = (EventIds ?? "").Trim();
            filter.Attributes.Append(filterIds);
            setting.AppendChild(filter);

            // SaveOldEvent
            XmlElement saveOldEvent = doc.CreateElement("SaveOldEvent");
            XmlAttribute saveOldEventFlg = doc.CreateAttribute("enabled");
            saveOldEventFlg.Value = SaveOldEventlogFlg.ToString();
            saveOldEvent.Attributes.Append(saveOldEventFlg);
            setting.AppendChild(saveOldEvent);

            doc.Save(fileName);
        }

        /// <summary>
        /// Changes fields only and writes nothing, so SaveSettings must run afterwards to store the
        /// imported values. It returns false when the file cannot be loaded or its root is not
        /// EvLogSharedSettings, and otherwise true even if no section was found.
        /// </summary>
        public bool ImportShareableSettings(string fileName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);

                XmlElement root = doc.DocumentElement;
                if (root == null || root.Name != "EvLogSharedSettings")
                    return false;

                // BreakTime [上書き]
                try
                {
                    // SelectNodes reads only the direct Time children of the first BreakTime. The
                    // slots are cleared only when BreakTime exists, so a file without it keeps the
                    // current break times.
                    XmlNodeList nodeList = root.GetElementsByTagName("BreakTime")[0]?.SelectNodes("Time");
                    if (nodeList != null)
                    {
                        for (int i = 0; i < MaxKyukeiTime; i++)
                        {
                            KyukeiTime[i].startHour = -1;
                            KyukeiTime[i].startMinute = -1;
                            KyukeiTime[i].endHour = -1;
                            KyukeiTime[i].endMinute = -1;
                        }
                        NumOfKyukei = 0;
                        for (int i = 0; i < nodeList.Count && i < MaxKyukeiTime; i++)
                        {
                            XmlNode node = nodeList[i];
                            string strStart = node.Attributes["start"]?.Value;
                            string strEnd = node.Attributes["end"]?.Value;
                            // Each entry needs start and end with two integer parts, such as
                            // "12:00" and "12:45". Invalid entries are skipped without leaving a
                            // gap in the slots.
                            if (!string.IsNullOrEmpty(strStart) && !string.IsNullOrEmpty(strEnd))
                            {
                                string[] sp = strStart.Split(':');
                                string[] ep = strEnd.Split(':');
                                if (sp.Length == 2 && ep.Length == 2 &&
                                    int.TryParse(sp[0], out int sh) && int.TryParse(sp[1], out int sm) &&
                                    int.TryParse(ep[0], out int eh) && int.TryParse(ep[1], out int em))
                                {
                                    KyukeiTime[NumOfKyukei].startHour = sh;
                                    KyukeiTime[NumOfKyukei].startMinute = sm;
                                    KyukeiTime[NumOfKyukei].endHour = eh;
                                    KyukeiTime[NumOfKyukei].endMinute = em;
                                    NumOfKyukei++;
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                // WorkingTime [上書き]
                try
                {
                    // Split on the colon must give exactly two integer parts, so "8:00" is
                    // accepted while "8" and "8:00:00" are ignored.
                    string strValue = root.GetElementsByTagName("WorkingTime")[0].Attributes["value"]?.Value;
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        string[] sp = strValue.Split(':');
                        if (sp.Length == 2 && int.TryParse(sp[0], out int wh) && int.TryParse(sp[1], out int wm))
                        {
                            SyoteiTime = new SyoteiStruct { hour = wh, minute = wm };
                        }
                    }
                }
                catch (Exception) { }

                // IntervalTime [上書き]
                try
                {
                    string strValue = root.GetElementsByTagName("IntervalTime")[0].Attributes["value"]?.Value;
                    // Only positive values are taken, so "0", "-1" or non-numeric text keep the
                    // current interval.
                    if (int.TryParse(strValue, out int itv) && itv > 0)
                        IntervalTime = itv;
                }
                catch (Exception) { }

                // BorderTime [上書き]
                try
                {
                    // Any integer is accepted here, and non-numeric text keeps the current value.
                    string strValue = root.GetElementsByTagName("BorderTime")[0].Attributes["hour"]?.Value;
                    if (int.TryParse(strValue, out int borderHour))
                        Kyokaijikan = borderHour;
                }
                catch (Exception) { }

                // StartDate [上書き]
                try
                {
                    string strValue = root.GetElementsByTagName("StartDate")[0].Attributes["value"]?.Value;
                    // Only days 1 to 28 are accepted; for example, "31" keeps the current start
                    // day.
                    if (int.TryParse(strValue, out int startDay) && startDay >= 1 && startDay <= 28)
                        Kaisibi = startDay;
                }
                catch (Exception) { }

                // Excel items [names only - keep existing values with same name]
                try
                {
                    // Current values are saved by name, so an imported item with the same name
                    // keeps its local value while new names start empty. With duplicate local
                    // names, the last value wins.
                    XmlNodeList nodeList = root.GetElementsByTagName("Excel")[0]?.SelectNodes("Item");
                    if (nodeList != null)
                    {
                        // Save existing values for items that may remain
                        var savedValues = new System.Collections.Generic.Dictionary<string, string>();
                        for (int i = 0; i < NumOfExcelItems; i++)
                        {
                            if (!string.IsNullOrEmpty(ExcelItem[i].itemName))
                                savedValues[ExcelItem[i].itemName] = ExcelItem[i].value ?? "";
                        }

                        // All slots are cleared before refilling, so items missing from the
                        // imported file are dropped and the rest follow the imported order.
                        for (int i = 0; i < MaxExcelItem; i++)
                        {
                            ExcelItem[i].itemName = null;
                            ExcelItem[i].value = null;
                        }
                        NumOfExcelItems = 0;

                        // Items without a name are skipped and take no slot.
                        for (int i = 0; i < nodeList.Count && i < MaxExcelItem; i++)
                        {
                            string strName = nodeList[i].Attributes["name"]?.Value;
                            if (!string.IsNullOrEmpty(strName))
                            {
                                ExcelItem[NumOfExcelItems].itemName = strName;
                                ExcelItem[NumOfExcelItems].value =
                                    savedValues.TryGetValue(strName, out string v) ? v : "";
                                NumOfExcelItems++;
                            }
                        }
                    }
                }
                catch (Exception) { }

                // Csv [上書き]
                try
                {
                    // Only a missing attribute keeps the current columns; an empty column text is
                    // taken as is.
                    string col = root.GetElementsByTagName("Csv")[0].Attributes["column"]?.Value;
                    if (col != null) CsvColumn = col;
                }
                catch (Exception) { }

                // Filter [上書き]
                try
                {
                    // The enabled flag changes only when it parses as a bool, and an empty or
                    // missing ids attribute keeps the current list.
                    XmlNode filterNode = root.GetElementsByTagName("Filter")[0];
                    if (bool.TryParse(filterNode.Attributes["enabled"]?.Value, out bool fe))
                        EventIdFlg = fe;
                    string ids = filterNode.Attributes["ids"]?.Value;
                    if (!string.IsNullOrEmpty(ids))
                        EventIds = ids;
                }
                catch (Exception) { }

                // SaveOldEvent [上書き]
                try
                {
                    // Text that does not parse as true or false keeps the current flag.
                    string val = root.GetElementsByTagName("SaveOldEvent")[0].Attributes["enabled"]?.Value;
                    if (bool.TryParse(val, out bool soe))
                        SaveOldEventlogFlg = soe;
                }
                catch (Exception) { }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 修正値 保存 / 読み込み
        // ------------------------------------------------------------------

        public void ModifySave(WorkDayItem item, int columnIndex, string value)
        {
            // Stores one edited cell of a day in the attribute-less Data tree and saves the file
            // at once. For the time and hours columns, the value must be H:MM or HH:MM with hours
            // 0 to 23 and an optional leading minus; "8:05", "-1:30" and "23:59" pass, while
            // "24:00" and "8:5" are dropped silently.
            if (columnIndex == (int)WorkDayItem.Columns.StartTime || columnIndex == (int)WorkDayItem.Columns.EndTime ||
                columnIndex == (int)WorkDayItem.Columns.ActualHours || columnIndex == (int)WorkDayItem.Columns.Overtime)
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(
                        value, "^(-?[0-1][0-9]|-?[2][0-3]|-?[0-9]):[0-5][0-9]$") && value != "")
                    return;
                // An empty value is allowed for start and end but ignored for actual hours and
                // overtime.
                if (columnIndex == (int)WorkDayItem.Columns.ActualHours || columnIndex == (int)WorkDayItem.Columns.Overtime)
                    if (value == "") return;
            }

            // There is no try block, so a malformed file makes Load throw to the caller; a missing
            // file starts a new SaveData document.
            XmlDocument doc = new XmlDocument();
            XmlElement root;

            if (File.Exists(SettingFile))
            {
                doc.Load(SettingFile);
                root = doc.DocumentElement;
            }
            else
            {
                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(dec);
                root = doc.CreateElement("SaveData");
                doc.AppendChild(root);
            }

            // Only a Data element without attributes is used; if there is none, a new one is
            // created and attached to the root at the end.
            XmlNodeList dataNodeList = doc.GetElementsByTagName("Data");
            XmlNode dataNode = null;
            for (int i = 0; i < dataNodeList.Count; i++)
            {
                if (dataNodeList[i].Attributes.Count == 0)
                {
                    dataNode = dataNodeList[i];
                    break;
                }
            }
            if (dataNode == null)
                dataNode = doc.CreateElement("Data");

            // The Year search runs over the whole document and accepts only a Year whose value
            // matches and whose parent has no attributes. A matching Year under a Data element
            // with attributes is passed over, and when nothing qualifies a new Year is created.
            XmlNodeList yearNodeList = doc.GetElementsByTagName("Year");
            XmlNode yearNode = null;
            bool yearNodeFlag = false;
            for (int i = 0; i < yearNodeList.Count; i++)
            {
                yearNode = yearNodeList[i];
                for (int j = 0; j < yearNode.Attributes.Count; j++)
                {
                    if (yearNode.Attributes[j].Name == "value")
                    {
                        if (yearNode.Attributes[j].Value == item.Date.Year.ToString())
                        {
                            if (yearNode.ParentNode.Attributes.Count != 0)
                                break;
                            yearNodeFlag = true;
                            break;
                        }
                    }
                }
                if (yearNodeFlag) break;
            }
            if (!yearNodeFlag)
            {
                yearNode = doc.CreateElement("Year");
                XmlAttribute yearValue = doc.CreateAttribute("value");
                yearValue.Value = item.Date.Year.ToString();
                yearNode.Attributes.Append(yearValue);
            }

            // Months and days are matched on their value text, written without padding; for
            // example, month 3 is "3", the same form GetValueNode writes for SaveSyuttaikin.
            XmlNode monthNode = null;
            bool monthNodeFlag = false;
            for (int i = 0; i < yearNode.ChildNodes.Count; i++)
            {
                monthNode = yearNode.ChildNodes[i];
                if (monthNode.Attributes["value"]?.Value == item.Date.Month.ToString())
                {
                    monthNodeFlag = true;
                    break;
                }
            }
            if (!monthNodeFlag)
            {
                monthNode = doc.CreateNode(XmlNodeType.Element, "Month", null);
                XmlAttribute monthValue = doc.CreateAttribute("value");
                monthValue.Value = item.Date.Month.ToString();
                monthNode.Attributes.Append(monthValue);
            }
            // AppendChild on a Month already under this Year moves it to the end, so the chosen
            // month ends up last among its siblings.
            yearNode.AppendChild(monthNode);

            XmlNode dayNode = null;
            bool dayNodeFlag = false;
            int dd = item.Date.Day;
            for (int i = 0; i < monthNode.ChildNodes.Count; i++)
            {
                dayNode = monthNode.ChildNodes[i];
                if (dayNode.Attributes["value"]?.Value == dd.ToString())
                {
                    dayNodeFlag = true;
                    break;
                }
            }
            if (!dayNodeFlag)
            {
                dayNode = doc.CreateNode(XmlNodeType.Element, "Day", null);
            }

            // Appending an attribute whose name already exists replaces the old one in
            // XmlAttributeCollection, so saving the same column again overwrites the earlier value
            // instead of adding a second attribute.
            XmlAttribute dayValue = doc.CreateAttribute("value");
            dayValue.Value = dd.ToString();
            dayNode.Attributes.Append(dayValue);

            switch (columnIndex)
            {
                case (int)WorkDayItem.Columns.Holiday:
                    XmlAttribute holidayValue = doc.CreateAttribute("holiday");
                    holidayValue.Value = value;
                    dayNode.Attributes.Append(holidayValue);
                    break;
                case (int)WorkDayItem.Columns.StartTime:
                    XmlAttribute startValue = doc.CreateAttribute("start");
                    startValue.Value = value;
                    dayNode.Attributes.Append(startValue);
                    break;
                case (int)WorkDayItem.Columns.EndTime:
                    XmlAttribute endValue = doc.CreateAttribute("end");
                    endValue.Value = value;
                    dayNode.Attributes.Append(endValue);
                    break;
                case (int)WorkDayItem.Columns.ActualHours:
                    XmlAttribute jitudoValue = doc.CreateAttribute("jitudo");
                    jitudoValue.Value = value;
                    dayNode.Attributes.Append(jitudoValue);
                    break;
                case (int)WorkDayItem.Columns.Overtime:
                    XmlAttribute zangyoValue = doc.CreateAttribute("zangyo");
                    zangyoValue.Value = value;
                    dayNode.Attributes.Append(zangyoValue);
                    break;
                // The first child is replaced by a text node holding the new remark;
                // ApplyDayDataToItem reads remarks back only when the Day has exactly one child.
                case (int)WorkDayItem.Columns.Remarks:
                    if (dayNode.ChildNodes.Count > 0)
                    {
                        dayNode.RemoveChild(dayNode.FirstChild);
                    }
                    XmlText remarksText = doc.CreateTextNode(value);
                    dayNode.AppendChild(remarksText);
                    break;
            }
            // A new Day that holds only its value attribute and no remark is not attached. An
            // empty start or end value still counts as an attribute and keeps the Day, and an
            // existing Day is appended again, which moves it to the end of its month.
            if (dayNode.Attributes.Count > 1 || dayNode.ChildNodes.Count > 0)
                monthNode.AppendChild(dayNode);

            // The Year and Data nodes are appended again too, so even existing ones move to the
            // end of their parents before the save.
            dataNode.AppendChild(yearNode);
            root.AppendChild(dataNode);
            doc.Save(SettingFile);
        }

        /// <summary>
        /// Applies saved per-day edits to the displayed rows. The file is read once into a
        /// date-to-Day lookup, and each row is matched on its date with the time part removed. Rows
        /// without a saved Day stay untouched, and a file that cannot be loaded leaves every row as
        /// it is.
        /// </summary>
        public void ModifyLoad(System.Collections.ObjectModel.ObservableCollection<WorkDayItem> items, KinmuStruct[] kinmu)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(SettingFile);
            }
            catch (Exception) { return; }

            // 全dataノードのDay要素から「日付 → XmlNode」のルックアップを構築する
            var dayLookup = new System.Collections.Generic.Dictionary<System.DateTime, XmlNode>();
            XmlNodeList allData = doc.GetElementsByTagName("Data");
            for (int i = 0; i < allData.Count; i++)
            {
                var dn = allData[i];
                // Attributes is checked for null before Count, and only attribute-less Data
                // elements are scanned, as in ModifySave.
                if (dn.Attributes != null && dn.Attributes.Count == 0)
                {
                    BuildDayLookup(dn, dayLookup);
                }
            }

            foreach (var item in items)
            {
                if (dayLookup.TryGetValue(item.Date.Date, out var dayNode))
                {
                    ApplyDayDataToItem(dayNode, item, kinmu);
                }
            }
        }

        // 指定の<Data>ノードをYear/Month/Day階層に沿って走査し、Day要素をdictionaryに登録する
        // 同じ日付が複数の<Data>にあった場合は後勝ち
        private static void BuildDayLookup(XmlNode dataNode, System.Collections.Generic.Dictionary<System.DateTime, XmlNode> lookup)
        {
            // Only the direct Year, Month and Day chain is followed. Elements with other names or
            // with non-integer values are skipped, and a combination that is no real date, such as
            // month 2 and day 30, makes the DateTime constructor throw and is dropped.
            foreach (XmlNode yearNode in dataNode.ChildNodes)
            {
                if (yearNode.Name != "Year") continue;
                var yAttr = yearNode.Attributes?["value"];
                if (yAttr == null || !int.TryParse(yAttr.Value, out int y)) continue;
                foreach (XmlNode monthNode in yearNode.ChildNodes)
                {
                    if (monthNode.Name != "Month") continue;
                    var mAttr = monthNode.Attributes?["value"];
                    if (mAttr == null || !int.TryParse(mAttr.Value, out int m)) continue;
                    foreach (XmlNode dayNode in monthNode.ChildNodes)
                    {
                        if (dayNode.Name != "Day") continue;
                        var dAttr = dayNode.Attributes?["value"];
                        if (dAttr == null || !int.TryParse(dAttr.Value, out int d)) continue;
                        try
                        {
                            var date = new System.DateTime(y, m, d);
                            lookup[date] = dayNode;
                        }
                        catch { }
                    }
                }
            }
        }

        // 単一のDay XmlNodeをWorkDayItemへ適用する
        private void ApplyDayDataToItem(XmlNode dayNode, WorkDayItem item, KinmuStruct[] kinmu)
        {
            // Each attribute of the Day is applied in the order found, and the value attribute
            // matches no case. Cells filled from the file are marked edited with red text on a
            // pink background, except start and end times filled into empty cells for dates before
            // the first kinmu date, which are shown in blue.
            int yyyy = item.Date.Year;
            int mm = item.Date.Month;
            int dd = item.Date.Day;

            bool isOldDataUpdate = false;

            for (int j = 0; j < dayNode.Attributes.Count; j++)
            {
                string attrValue = dayNode.Attributes[j].Value;
                switch (dayNode.Attributes[j].Name)
                {
                    case "holiday":
                        // A holiday value that does not parse as true or false is skipped;
                        // continue moves on to the next attribute.
                        if (!bool.TryParse(attrValue, out bool h)) continue;
                        item.Holiday = h;
                        break;
                    case "start":
                        // When the row already has a start time, the saved value counts as an edit
                        // only when it differs; an equal value leaves the row's colors alone.
                        if (string.IsNullOrEmpty(item.StartTime))
                        {
                            // 勤務開始日より前に修正する
                            if (IsBeforeKinmuStart(kinmu, yyyy, mm, dd))
                            {
                                item.StartTime = attrValue;
                                item.StartTimeForeground = System.Windows.Media.Brushes.Blue;
                                isOldDataUpdate = true;
                            }
                            else
                            {
                                item.StartTime = attrValue;
                                item.IsStartTimeEdited = true;
                                item.StartTimeForeground = System.Windows.Media.Brushes.Red;
                                item.StartTimeBackground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(255, 192, 192));
                            }
                        }
                        else if (item.StartTime != attrValue)
                        {
                            item.StartTime = attrValue;
                            item.IsStartTimeEdited = true;
                            item.StartTimeForeground = System.Windows.Media.Brushes.Red;
                            item.StartTimeBackground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(255, 192, 192));
                        }
                        break;
                    case "end":
                        // When the row's end time is empty, it is filled the same way as the start
                        // time, using the same kinmu date check.
                        if (string.IsNullOrEmpty(item.EndTime))
                        {
                            if (IsBeforeKinmuStart(kinmu, yyyy, mm, dd))
                            {
                                item.EndTime = attrValue;
                                item.EndTimeForeground = System.Windows.Media.Brushes.Blue;
                                isOldDataUpdate = true;
                            }
                            else
                            {
                                item.EndTime = attrValue;
                                item.IsEndTimeEdited = true;
                                item.EndTimeForeground = System.Windows.Media.Brushes.Red;
                                item.EndTimeBackground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(255, 192, 192));
                            }
                        }
                        else if (item.EndTime != WorkTimeCalculator.GetKyokaijikanByTime(attrValue, Kyokaijikan))
                        {
                            item.EndTime = attrValue;
                            item.IsEndTimeEdited = true;
                            item.EndTimeForeground = System.Windows.Media.Brushes.Red;
                            item.EndTimeBackground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(255, 192, 192));
                        }
                        break;
                    // Actual hours and overtime are always marked edited when present, since
                    // ModifySave never stores them empty.
                    case "jitudo":
                        item.ActualHours = attrValue;
                        item.IsActualHoursEdited = true;
                        item.ActualHoursForeground = System.Windows.Media.Brushes.Red;
                        item.ActualHoursBackground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(255, 192, 192));
                        break;
                    case "zangyo":
                        item.Overtime = attrValue;
                        item.IsOvertimeEdited = true;
                        item.OvertimeForeground = System.Windows.Media.Brushes.Red;
                        item.OvertimeBackground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(255, 192, 192));
                        break;
                }
            }
            // Old-data marking also turns the actual-hours, overtime and remarks text blue, but
            // only while SaveOldEventlogFlg is on; without the flag, the blue start or end time
            // stays but IsOldData is not set.
            if (isOldDataUpdate && SaveOldEventlogFlg)
            {
                item.ActualHoursForeground = System.Windows.Media.Brushes.Blue;
                item.OvertimeForeground = System.Windows.Media.Brushes.Blue;
                item.RemarksForeground = System.Windows.Media.Brushes.Blue;
                item.IsOldData = true;
            }
            // FirstChild.Value is the text of the remark node written by ModifySave; a Day with no
            // children leaves Remarks as it was.
            if (dayNode.ChildNodes.Count == 1)
            {
                item.Remarks = dayNode.FirstChild.Value;
            }
        }

        // 指定日付の勤務開始日より前かどうかを判定する
        private static bool IsBeforeKinmuStart(KinmuStruct[] kinmu, int yyyy, int mm, int dd)
        {
            // Only kinmu[0].date is used as the start date, parsed as yyyy/MM/dd. A null or empty
            // array, a null date, a date in another format or an invalid day all give false, so
            // such rows are treated as normal edits.
            if (kinmu == null || kinmu.Length == 0 || kinmu[0].date == null)
                return false;

            if (!System.DateTime.TryParseExact(
                kinmu[0].date,
                "yyyy/MM/dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out System.DateTime kinmuStart))
                return false;

            try
            {
                return new System.DateTime(yyyy, mm, dd) < kinmuStart;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the saved Day for one date and saves, returning true only when a Day was
        /// removed. Only the first Year with that value under an attribute-less parent is searched,
        /// along with its first matching Month; if either is missing, or the month holds no such
        /// Day, nothing is saved and false is returned. Load errors are not caught.
        /// </summary>
        public bool DeleteXmlDataItem(DateTime yyyymmdd)
        {
            if (!File.Exists(SettingFile))
                return false;

            XmlDocument doc = new XmlDocument();
            doc.Load(SettingFile);

            int yyyy = yyyymmdd.Year;
            int mm = yyyymmdd.Month;
            int dd = yyyymmdd.Day;

            // Yearノードを名前で検索する（インデックスに依存しない）
            XmlNodeList yearNodeList = doc.GetElementsByTagName("Year");
            if (yearNodeList.Count == 0)
                return false;

            XmlNode yearNode = null;
            bool yearFound = false;
            for (int i = 0; i < yearNodeList.Count; i++)
            {
                yearNode = yearNodeList[i];
                for (int j = 0; j < yearNode.Attributes.Count; j++)
                {
                    // As in ModifySave, only a Year under a Data node without attributes counts.
                    if (yearNode.Attributes[j].Name == "value" &&
                        yearNode.Attributes[j].Value == yyyy.ToString() &&
                        yearNode.ParentNode.Attributes.Count == 0)
                    {
                        yearFound = true;
                        break;
                    }
                }
                if (yearFound) break;
            }
            if (!yearFound)
                return false;

            // Monthノードを名前で検索する
            bool monthFound = false;
            XmlNode monthNode = null;
            for (int i = 0; i < yearNode.ChildNodes.Count; i++)
            {
                monthNode = yearNode.ChildNodes[i];
                if (monthNode.Attributes["value"]?.Value == mm.ToString())
                {
                    monthFound = true;
                    break;
                }
            }
            if (!monthFound)
                return false;

            // Dayノード（value=dd）を逆順ループで削除する
            for (int di = monthNode.ChildNodes.Count - 1; di >= 0; di--)
            {
                XmlNode dayNode = monthNode.ChildNodes[di];
                if (dayNode.Attributes["value"]?.Value == dd.ToString())
                {
                    monthNode.RemoveChild(dayNode);
                    doc.Save(SettingFile);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 保存済みの出退勤データを削除する
        /// </summary>
        public void DeleteSyuttaikin()
        {
            // Removes only the start and end attributes from each Day under the root's direct
            // attribute-less Data children. Holiday, actual hours, overtime, remarks and the Day
            // elements themselves remain, so a Day may be left with only its value.
            if (!File.Exists(SettingFile)) return;
            XmlDocument doc = new XmlDocument();
            doc.Load(SettingFile);
            XmlElement root = doc.DocumentElement;
            if (root == null) return;

            for (int di = 0; di < root.ChildNodes.Count; di++)
            {
                XmlNode node = root.ChildNodes[di];
                // Data elements that carry attributes are skipped, in line with ModifySave and
                // ModifyLoad, which use only attribute-less Data.
                if (node.Name != "Data" || node.Attributes == null || node.Attributes.Count != 0)
                    continue;
                foreach (XmlNode yearNode in node.ChildNodes)
                {
                    if (yearNode.Name != "Year") continue;
                    foreach (XmlNode monthNode in yearNode.ChildNodes)
                    {
                        if (monthNode.Name != "Month") continue;
                        foreach (XmlNode day in monthNode.ChildNodes)
                        {
                            if (day.Name != "Day" || day.Attributes == null) continue;
                            // start / end 属性を削除（出退勤情報）
                            XmlAttribute aStart = day.Attributes["start"];
                            if (aStart != null) day.Attributes.Remove(aStart);
                            XmlAttribute aEnd = day.Attributes["end"];
                            if (aEnd != null) day.Attributes.Remove(aEnd);
                        }
                    }
                }
            }
            doc.Save(SettingFile);
        }

        /// <summary>
        /// イベントログの出退勤を保存する。ログから消えた日も表示できるよう、読み込みのたびに書き足す。
        /// ModifySave と同じ Data/Year/Month/Day に書き、既にある start / end（修正値や保存済みの値）は上書きしない。
        /// </summary>
        public void SaveSyuttaikin(KinmuStruct[] kinmu)
        {
            // Does nothing when the file does not exist, so ReadSettings or SaveSettings must have
            // created it first. Missing Year, Month and Day elements are created through
            // GetValueNode.
            if (!File.Exists(SettingFile)) return;
            XmlDocument doc = new XmlDocument();
            doc.Load(SettingFile);
            XmlElement root = doc.DocumentElement;
            if (root == null) return;
            // The XPath picks the first direct Data child of the root that has no attributes; when
            // there is none, a new Data is appended and used.
            XmlNode dataNode = root.SelectSingleNode("Data[not(@*)]") ?? root.AppendChild(doc.CreateElement("Data"));

            foreach (KinmuStruct day in kinmu)
            {
                // Entries whose date is null or not in yyyy/MM/dd form are skipped.
                if (!System.DateTime.TryParseExact(day.date, "yyyy/MM/dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out System.DateTime date))
                    continue;
                XmlNode monthNode = GetValueNode(GetValueNode(dataNode, "Year", date.Year), "Month", date.Month);
                XmlElement dayNode = (XmlElement)GetValueNode(monthNode, "Day", date.Day);
                // 最初の日は出勤、最後の日は退勤が無い。退勤は表示と同じ形で保存する（25:45 → 1:45）
                if (day.syukkin != null && !dayNode.HasAttribute("start"))
                    dayNode.SetAttribute("start", day.syukkin);
                if (day.taikin != null && !dayNode.HasAttribute("end"))
                    dayNode.SetAttribute("end", WorkTimeCalculator.GetKyokaijikanByTime(day.taikin, Kyokaijikan));
            }
            doc.Save(SettingFile);
        }

        // value 属性が一致する子要素。無ければ作成する
        private static XmlNode GetValueNode(XmlNode parent, string name, int value)
        {
            // The value is an int, so the XPath literal holds only digits. The first direct child
            // with that name and value is returned; otherwise a new element with that value is
            // appended at the end of parent and returned.
            XmlNode node = parent.SelectSingleNode($"{name}[@value='{value}']");
            if (node != null) return node;
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            element.SetAttribute("value", value.ToString());
            return parent.AppendChild(element);
        }

        // ------------------------------------------------------------------
        // ライセンス情報
        // ------------------------------------------------------------------
        // ライセンス Check
        // ------------------------------------------------------------------
        public bool CheckLicense(bool isStoreApp)
        {
            // Store builds skip the check. Otherwise, LicenseKey is decoded again with
            // ClassEncrypt.DecryptString and its expiry is taken by GetLicenseKigen; the result is
            // true only when the current local time is at or before that expiry, and a null key or
            // any exception gives false.
            if (isStoreApp) return true;

            bool result = false;
            try
            {
                if (LicenseKey != null)
                {
                    string yuuki = ClassEncrypt.DecryptString(LicenseKey, "");
                    DateTime dt = GetLicenseKigen(yuuki);
                    result = (DateTime.Now <= dt) ? true : false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads an expiry from text whose first eight characters are year, month and day digits,
        /// with the deadline at 23:59:59 of that day. The pattern may match anywhere in the text,
        /// but the parts are always taken from its start.
        /// </summary>
        public static DateTime GetLicenseKigen(string license)
        {
            DateTime dt = new DateTime(9999, 12, 31);
            try
            {
                // Text of 9 characters or fewer, text without eight digits followed by an
                // underscore, null text, and parts that form no valid date all return the
                // far-future default.
                if (license.Length > 9 &&
                   System.Text.RegularExpressions.Regex.IsMatch(license, "\\d\\d\\d\\d\\d\\d\\d\\d_"))
                {
                    int year = Convert.ToInt32(license.Substring(0, 4));
                    int mon = Convert.ToInt32(license.Substring(4, 2));
                    int day = Convert.ToInt32(license.Substring(6, 2));
                    dt = new DateTime(year, mon, day, 23, 59, 59);
                }
            }
            catch (Exception) { }
            return dt;
        }

        // ------------------------------------------------------------------
        // 個人設定のインポート/エクスポート
        // ------------------------------------------------------------------

        /// <summary>個人設定ファイルを指定フォルダにエクスポートする</summary>
        public string ExportPersonalSettings(string destFolder)
        {
            // Copies the whole settings file, Data included, into destFolder under the same file
            // name and returns that path. A missing file is first created by SaveSettings. The
            // copy's first License element, when it has info, gets this computer's name in a
            // computername attribute so ImportPersonalSettings can decrypt info with it; the local
            // file itself is not changed.
            if (!File.Exists(SettingFile))
            {
                SaveSettings();
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(SettingFile);

            // ライセンスノードにこのPCのコンピューター名を埋め込む
            XmlNodeList licenseNodes = doc.GetElementsByTagName("License");
            if (licenseNodes.Count > 0)
            {
                var licEl = licenseNodes[0] as XmlElement;
                if (licEl != null && licEl.HasAttribute("info"))
                {
                    string cn = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
                    licEl.SetAttribute("computername", cn);
                }
            }

            // CreateDirectory does nothing when the folder already exists, and Save overwrites a
            // file of the same name there.
            Directory.CreateDirectory(destFolder);
            string fileName = Path.GetFileName(SettingFile);
            string destPath = Path.Combine(destFolder, fileName);
            doc.Save(destPath);
            return destPath;
        }

        /// <summary>エクスポートファイルを読み込んで設定ファイルに適用する</summary>
        public bool ImportPersonalSettings(string sourceFile)
        {
            // Replaces the settings file with the given file after checking for a SaveData root
            // and at least one Setting element. The fields are not reloaded, so ReadSettings must
            // run to use the imported values. Only a load failure or a failed check returns false,
            // and errors while saving are thrown.
            XmlDocument doc = new XmlDocument();
            try { doc.Load(sourceFile); } catch { return false; }

            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "SaveData") return false;
            if (doc.GetElementsByTagName("Setting").Count == 0) return false;

            // ライセンスノードのコンピューター名をチェック
            XmlNodeList licenseNodes = doc.GetElementsByTagName("License");
            // The license is kept only when the first License element has both computername and
            // info. In that case, info is decrypted with the exporting computer's name and
            // encrypted again with this computer's name, the username is replaced and computername
            // is dropped. Otherwise, or when decryption throws, that License element is removed.
            if (licenseNodes.Count > 0)
            {
                var licEl = licenseNodes[0] as XmlElement;
                if (licEl != null)
                {
                    bool licKept = false;
                    try
                    {
                        string fileCN = licEl.GetAttribute("computername");
                        string fileInfo = licEl.GetAttribute("info");
                        if (!string.IsNullOrEmpty(fileCN) && !string.IsNullOrEmpty(fileInfo))
                        {
                            // ファイルCN鍵で暗号化されているので、ファイルCN鍵で復号する
                            string plainKey = ClassEncrypt.DecryptString(fileInfo, fileCN);
                            // 現在のPCのCN鍵で再暗号化する
                            string thisComputer = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
                            string thisUser = Environment.GetEnvironmentVariable("USERNAME") ?? "";
                            string reEncrypted = ClassEncrypt.EncryptString(plainKey, thisComputer);
                            licEl.SetAttribute("username", thisUser);
                            licEl.SetAttribute("info", reEncrypted);
                            licEl.RemoveAttribute("computername");
                            licKept = true;
                        }
                    }
                    catch { }
                    if (!licKept)
                    {
                        // 他PCのライセンスは引き継がない
                        licEl.ParentNode.RemoveChild(licEl);
                    }
                }
            }

            // 保存先にフォルダを確保して保存
            string dir = Path.GetDirectoryName(SettingFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            doc.Save(SettingFile);
            return true;
        }
    }
}

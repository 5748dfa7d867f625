/*
 * Wraps a fiscal printer driver handle behind ICPDevice. The constructor picks a connection from a
 * "KIND$target" port string and opens the device. It then probes a device setting to decide
 * whether the connection stays open between calls (EoT), and registers the device's serial number
 * in configuration with a domain, a generated deviceId and the port. Each public operation reopens
 * the handle, checks that it is open, runs a query or JSON task, and closes again unless EoT is
 * set. Print runs a JSON task and adds a text rendering of the receipt, which getLastRows builds
 * from the record stream or from the stored fiscal document. Dispose must be the last call.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Atol.Drivers10.Fptr;
using Newtonsoft.Json.Linq;

using Microsoft.Extensions.Configuration;

namespace _norririo.checkout
{
    public class AtolDevice : ICPDevice, IDisposable
    {
        /// <summary>
        /// Sets the records id before each read, since getLastRows passes the id returned by
        /// beginReadRecords. A result of 0 means a record was read and its text is in parameter
        /// 65536.
        /// </summary>
        internal static int ReadNextRecord(IFptr fptr, string recordsId)
        {
            fptr.setParam(65764, recordsId);
            return fptr.readNextRecord();
        }

        /// <summary>
        /// Driver handle created in the constructor and shared by every method; it is destroyed
        /// only in Dispose.
        /// </summary>
        private Fptr fptr = null;

        /// <summary>
        /// Set once in the constructor; when true, the methods leave the connection open instead of
        /// closing after each call.
        /// </summary>
        public bool EoT = false;//END OF TASK!!

        /// <summary>
        /// Receives the per-serial entries that the constructor and setDomain write.
        /// </summary>
        private IConfiguration Configuration = null;

        /// <summary>
        /// Read from configuration for this serial; it is "notset" until setDomain stores an
        /// address.
        /// </summary>
        public string domain = "";

        /// <summary>
        /// Per-serial GUID string, generated once and then kept in configuration.
        /// </summary>
        public string deviceId = "";

        /// <summary>
        /// Connection string in the form "KIND$target$", built from the constructor argument; it
        /// stays empty when none was given.
        /// </summary>
        public string port = "";

        public AtolDevice(string _port, IConfiguration conf)
        {
            Configuration = conf;
            // The trailing "$" makes Split yield at least two parts for a non-empty _port, so
            // "USB" becomes "USB$" and [1] is "" instead of out of range. With a null or empty
            // _port, port stays "" and the [1] index in the switch throws.
            if (!string.IsNullOrEmpty(_port)) this.port = _port + "$";

            fptr = new Fptr();
            // Each kind sets a different numeric Port value together with the setting that names
            // its target. NET splits the target at ':', so "NET$host:5555" gives IPAddress "host"
            // and IPPort "5555"; a NET target without ':' makes the [1] index throw.
            switch (port.Split("$")[0])
            {
                case "COM":
                case "TTY":
                    fptr.setSingleSetting("Port", 0 + "");
                    fptr.setSingleSetting("ComFile", port.Split("$")[1]);
                    break;

                case "USB":
                    fptr.setSingleSetting("Port", 1 + "");
                    fptr.setSingleSetting("UsbDevicePath", port.Split("$")[1]);
                    break;

                case "NET":
                    fptr.setSingleSetting("Port", 2 + "");
                    fptr.setSingleSetting("IPAddress", port.Split("$")[1].Split(":")[0]);
                    fptr.setSingleSetting("IPPort", port.Split("$")[1].Split(":")[1]);
                    break;

                case "BT":
                    fptr.setSingleSetting("Port", 3 + "");
                    fptr.setSingleSetting("MACAddress", port.Split("$")[1]);
                    break;

                // An unrecognised kind is treated like COM. For _port "COM3", port becomes
                // "COM3$", the kind "COM3" matches no case, and ComFile is set to the empty second
                // element.
                default:
                    fptr.setSingleSetting("Port", 0 + "");
                    fptr.setSingleSetting("ComFile", port.Split("$")[1]);
                    break;

            }

            // Each setting is applied right after it is set, so all four are applied in order
            // before open().
            fptr.applySingleSettings();

            fptr.setSingleSetting("Model", 500 + "");
            fptr.applySingleSettings();

            fptr.setSingleSetting("OfdChannel", 2 + "");
            fptr.applySingleSettings();

            fptr.setSingleSetting("AutoReconnect", "true");
            fptr.applySingleSettings();

            fptr.open();

            // On failure the handle is destroyed before throwing, unlike the public methods, which
            // throw without destroying it.
            if (!fptr.isOpened())
            {
                fptr.destroy();
                throw new AtolDeviceNotConnectedException();
            }

            //EoT (End of Task)
            fptr.setParam(65650, 276u);
            fptr.setParam(65651, 5u);
            fptr.writeDeviceSetting();
            fptr.checkDocumentClosed();
            fptr.cancelReceipt();
            fptr.setParam(65650, 276u);
            fptr.readDeviceSetting();
            // EoT is true only if the value 5 written to setting 276 reads back unchanged after
            // any open document is checked and cancelled.
            EoT = (fptr.getParamInt(65651) == 5u);

            fptr.setParam(65650, 56u);
            fptr.setParam(65651, 0u);
            fptr.writeDeviceSetting();

            fptr.beep();
            fptr.beep();
            fptr.setParam(65587, 16);
            fptr.queryData();
            // The serial number read here keys every configuration entry below, so one
            // configuration can hold several devices.
            string sn = fptr.getParamString(65559);

            // Missing entries go both to the settings file and to the in-memory Configuration, so
            // the read on the following line sees them without a reload.
            if (string.IsNullOrWhiteSpace(Configuration["devices:sn" + sn + ":domain"]))
            {
                SettingsHelpers.AddOrUpdateAppSetting("devices:sn" + sn + ":domain", "notset");
                Configuration["devices:sn" + sn + ":domain"] = "notset";
            }
            domain = Configuration["devices:sn" + sn + ":domain"];

            if (string.IsNullOrWhiteSpace(Configuration["devices:sn" + sn + ":deviceId"]))
            {
                // A deviceId is generated only the first time this serial is seen and is reused on
                // every later start.
                string deviceId = Guid.NewGuid().ToString();
                SettingsHelpers.AddOrUpdateAppSetting("devices:sn" + sn + ":deviceId", deviceId);
                Configuration["devices:sn" + sn + ":deviceId"] = deviceId;
            }
            deviceId = Configuration["devices:sn" + sn + ":deviceId"];

            // The port is stored only when absent, so a later start on a different port keeps the
            // first stored value, while the port field holds the current one.
            if (string.IsNullOrWhiteSpace(Configuration["devices:sn" + sn + ":port"]))
            {
                SettingsHelpers.AddOrUpdateAppSetting("devices:sn" + sn + ":port", port);
                Configuration["devices:sn" + sn + ":port"] = port;
            }

            fptr.lineFeed();
            fptr.setParam(65536, "Касса готова к работе");
            fptr.setParam(65538, 1);
            fptr.printText();
            fptr.lineFeed();
            // The barcode encodes text built from domain and deviceId, so a domain saved by
            // setDomain appears on the next construction.
            fptr.setParam(65576, "https://norririo.example/startcp/" + domain + "/" + deviceId);
            fptr.setParam(65577, 11);
            fptr.setParam(65538, 1);
            fptr.setParam(65574, 5);
            fptr.printBarcode();
            fptr.lineFeed();
            fptr.setParam(65536, "Сканируй код, чтобы начать");
            fptr.setParam(65538, 1);
            fptr.printText();
            fptr.lineFeed();
            fptr.lineFeed();
            fptr.lineFeed();
            fptr.lineFeed();
            // With EoT set, the constructor returns with the connection still open; otherwise it
            // closes, and every public method reopens before use.
            if (EoT) return;
            fptr.close();
        }

        /// <summary>
        /// Opens the device, queries one value and returns it as a double, closing afterwards
        /// unless EoT is set.
        /// </summary>
        public double GetCashSum()
        {
            fptr.open();
            if (!fptr.isOpened())
            {
                throw new AtolDeviceNotConnectedException();
            }

            fptr.setParam(65587, 1);
            fptr.queryData();

            double cashSum = fptr.getParamDouble(65613);

            if (!EoT) fptr.close();

            return cashSum;
        }

        /// <summary>
        /// Same query as GetCardPaymentSum, except that parameter 65564 is 0 here and 1 there. Both
        /// read the result from output parameter 65613.
        /// </summary>
        public double GetCashPaymentSum()
        {
            fptr.open();
            if (!fptr.isOpened())
            {
                throw new AtolDeviceNotConnectedException();
            }

            fptr.setParam(65587, 7);
            fptr.setParam(65564, 0);
            fptr.setParam(65545, 1);
            fptr.queryData();

            double cashSum = fptr.getParamDouble(65613);

            if (!EoT) fptr.close();

            return cashSum;
        }

        public double GetCardPaymentSum()
        {
            fptr.open();
            if (!fptr.isOpened())
            {
                throw new AtolDeviceNotConnectedException();
            }

            fptr.setParam(65587, 7);
            fptr.setParam(65564, 1);
            fptr.setParam(65545, 1);
            fptr.queryData();

            double cardSum = fptr.getParamDouble(65613);

            if (!EoT) fptr.close();

            return cardSum;
        }

        /// <summary>
        /// Runs one JSON task and returns the driver's parsed response, with a "ticket" text added
        /// for every type except reportX. If the device cannot be opened or the status check fails,
        /// it requests a reboot and throws AtolDeviceNotConnectedException. If the task is
        /// rejected, it throws the validation or process exception carrying the driver's error code
        /// and description.
        /// </summary>
        public JObject Print(JObject jsonTask)
        {
            fptr.close();

            fptr.open();

            //на случай обрыва связи, т.к. библиотека часто крашится при COM-портах через USB при потере связи или выдернутом шнуре
            fptr.close();
            fptr.open();

            if (!fptr.isOpened())
            {
                fptr.setParam
                (
                    65873,
                    false
                );
                fptr.deviceReboot();

                throw new AtolDeviceNotConnectedException();
            }

            fptr.setParam(65587, 41);
            fptr.queryData();

            bool deviceOn = fptr.getParamBool(65594);
            bool fn = fptr.getParamBool(65595);

            // The device is rebooted and the call aborted when the first status flag is false or
            // the second is true.
            if (!deviceOn || fn)
            {
                fptr.setParam
                (
                    65873,
                    false
                );
                fptr.deviceReboot();

                throw new AtolDeviceNotConnectedException();
            }

            // A non-zero result from cancelReceipt triggers two more close/open cycles before
            // checking that no document is left open.
            if (fptr.cancelReceipt() != 0)
            {
                fptr.close();
                fptr.open();
                fptr.close();
                fptr.open();
            }

            fptr.checkDocumentClosed();

            //статус смены
            fptr.setParam(65587, 14);
            fptr.queryData();
            // When the shift status query returns 2, a closeShift task runs first under the task's
            // operator. open() is then called again so the main task goes through an open
            // connection.
            if (fptr.getParamInt(65592) == 2u)
            {
                fptr.setParam
                (
                    65645,
                    new JObject()
                    {
                        ["type"] = "closeShift",
                        ["electronically"] = true,
                        ["operator"] = jsonTask["operator"],
                    }
                    .ToString()
                );
                fptr.processJson();
                fptr.open();
            }

            fptr.setParam(65645, jsonTask.ToString());
            if (fptr.validateJson() != 0)
                throw new AtolJsonTaskValidationException(fptr.errorCode() + " " + fptr.errorDescription());

            // The task is set again before processJson, so the call does not depend on what
            // validateJson leaves in parameter 65645. processJson then fills that parameter with
            // the response read below.
            fptr.setParam(65645, jsonTask.ToString());
            if (fptr.processJson() != 0)
                throw new AtolJsonTaskProcessException(fptr.errorCode() + " " + fptr.errorDescription());

            string taskResponseString = fptr.getParamString(65645);

            //в результат исполнения добавляем данные чека
            JObject taskResponse = new JObject();
            // An empty or unparsable response leaves taskResponse as an empty object instead of
            // failing a task that has already run.
            if (!string.IsNullOrEmpty(taskResponseString))
            {
                try { taskResponse = JObject.Parse(taskResponseString); } catch (Exception) { }
            }
            if (taskResponse == null) taskResponse = new JObject();

            if (!"reportX".Equals(jsonTask["type"]?.ToString() ?? ""))
            {
                // Tasks other than reportX must carry an "electronically" field; it decides
                // whether getLastRows first tries the record stream.
                taskResponse["ticket"] = getLastRows(jsonTask["electronically"].ToObject<bool>(), taskResponse);
            }

            // The beep signals only that the driver returned a response text.
            if (!string.IsNullOrEmpty(taskResponseString))
            {
                fptr.beep();
            }

            // Closing depends on EoT here as in the other public methods, so with EoT set the
            // connection stays open for the next call.
            if (!EoT) fptr.close();

            return taskResponse;
        }

        /// <summary>
        /// получить чек из боевого ФН
        /// </summary>
        private string getLastRows(bool electronically, JObject lastTicket)
        {
            // For non-electronic receipts the record stream is read first and returned when it
            // contains text. Otherwise, or for electronic receipts, the fiscal document is fetched
            // by number and laid out to the device's line width.
            StringBuilder result = new StringBuilder();

            if (!electronically)
            {
                fptr.setParam(65668, 0);
                fptr.beginReadRecords();
                string recordsID = fptr.getParamString(65764);
                // The first record is skipped, so only later rows reach the output; when there are
                // none, the fallback below runs.
                bool firstRecord = true;
                while (AtolDevice.ReadNextRecord(fptr, recordsID) == 0)
                {
                    string row = fptr.getParamString(65536);
                    if (!firstRecord)
                        result.AppendLine(row);
                    else
                        firstRecord = false;
                }
                // The records id is set again because endReadRecords takes it from the same
                // parameter.
                fptr.setParam(65764, recordsID);
                fptr.endReadRecords();

                string output = result.ToString();
                if (!string.IsNullOrWhiteSpace(output))
                {
                    return output;
                }
            }

            // Any failure in this block, such as lastTicket lacking fiscalParams or a field the
            // casts need, is swallowed, and the lines already appended are returned.
            try
            {
                fptr.setParam(65645, new JObject() { ["type"] = "getFnDocument", ["fiscalDocumentNumber"] = lastTicket["fiscalParams"]["fiscalDocumentNumber"] }.ToString());
                fptr.processJson();
                JObject ticketDoc = JObject.Parse(fptr.getParamString(65645));

                fptr.setParam(65587, 18);
                fptr.queryData();
                // Lines are padded to this width. A label followed by a value PadLeft to
                // linelength minus the label length right-aligns the value: with width 32, "ИТОГ"
                // (4 chars) and "=150.00" padded to 28 give a 32-character line. Longer values are
                // not cut.
                int linelength = (int)fptr.getParamInt(65601);

                result.AppendLine($"{getTicketType((int)ticketDoc["documentTLV"]["1054"])}".PadRight(linelength, ' '));

                foreach (JToken rowItem in (JArray)ticketDoc["documentTLV"]["1059"])
                {
                    // Item names and the long fields below go through wrapString, so text wider
                    // than linelength is split into width-sized lines joined by '\n'.
                    result.AppendJoin('\n', wrapString($"{rowItem["1030"]}".PadRight(linelength, ' '), linelength));
                    result.AppendLine();
                    result.AppendLine($"{rowItem["1079"]} * {rowItem["1023"]} = {rowItem["1043"]}".PadLeft(linelength, ' '));
                    result.AppendLine($"{getRowType((int)rowItem["1212"])}".PadRight(linelength, ' '));
                    // Items without a "1214" value get a blank padded line instead of a payment
                    // type.
                    result.AppendLine($"{((rowItem["1214"] != null) ? getPaymentType((int)rowItem["1214"]) : "")}".PadRight(linelength, ' '));
                }
                result.AppendLine("ИТОГ" + $"{"=" + ticketDoc["documentTLV"]["1020"]?.ToString()}".PadLeft(linelength - 4, ' '));
                result.AppendLine("Наличными" + $"{"=" + ticketDoc["documentTLV"]["1031"]?.ToString()}".PadLeft(linelength - 9, ' '));
                result.AppendLine("Безналичными" + $"{"=" + ticketDoc["documentTLV"]["1081"]?.ToString()}".PadLeft(linelength - 12, ' '));
                result.AppendLine("Аванс" + $"{"=" + ticketDoc["documentTLV"]["1215"]?.ToString()}".PadLeft(linelength - 5, ' '));
                result.AppendLine("Кредит" + $"{"=" + ticketDoc["documentTLV"]["1216"]?.ToString()}".PadLeft(linelength - 6, ' '));
                result.AppendJoin('\n', wrapString("Пользователь:" + $"{((ticketDoc["documentTLV"]["1048"] != null) ? ticketDoc["documentTLV"]["1048"] : "")}".PadLeft(linelength - 13, ' '), linelength));
                result.AppendLine();
                result.AppendLine("ИНН пользователя:" + $"{ticketDoc["documentTLV"]["1018"]}".PadLeft(linelength - 17, ' '));
                result.AppendJoin('\n', wrapString("Адрес:" + $"{((ticketDoc["documentTLV"]["1009"] != null) ? ticketDoc["documentTLV"]["1009"] : "")}".PadLeft(linelength - 6, ' '), linelength));
                result.AppendLine();
                result.AppendJoin('\n', wrapString("Место расчетов:" + $"{ticketDoc["documentTLV"]["1187"]}".PadLeft(linelength - 15, ' '), linelength));
                result.AppendLine();
                result.AppendJoin('\n', wrapString("Кассир:" + $"{ticketDoc["documentTLV"]["1021"]}".PadLeft(linelength - 7, ' '), linelength));
                result.AppendLine();
                // When "1060" is absent, a fixed default is printed instead of the field.
                result.AppendLine("Сайт ФНС:" + $"{((ticketDoc["documentTLV"]["1060"] != null) ? ticketDoc["documentTLV"]["1060"] : "nalog.ru")}".PadLeft(linelength - 9, ' '));
                result.AppendLine("ЗН ККТ:" + $"{((ticketDoc["documentTLV"]["1036"] != null) ? ticketDoc["documentTLV"]["1036"] : "")}".PadLeft(linelength - 7, ' '));
                result.AppendLine("РН ККТ:" + $"{ticketDoc["documentTLV"]["1037"]}".PadLeft(linelength - 7, ' '));
                result.AppendLine("Смена:" + $"{ticketDoc["documentTLV"]["1038"]}".PadLeft(linelength - 6, ' '));
                result.AppendLine("Чек:" + $"{ticketDoc["documentTLV"]["1042"]}".PadLeft(linelength - 4, ' '));
                // The date is converted to DateTime and printed as dd.MM.yyyy HH:mm; a value that
                // cannot be converted ends the rendering through the catch.
                result.AppendLine("Дата время:" + $"{ticketDoc["documentTLV"]["1012"].ToObject<DateTime>().ToString("dd.MM.yyyy HH:mm")}".PadLeft(linelength - 11, ' '));
                result.AppendLine("ФН:" + $"{ticketDoc["documentTLV"]["1041"]}".PadLeft(linelength - 3, ' '));
                result.AppendLine("ФД:" + $"{ticketDoc["documentTLV"]["1040"]}".PadLeft(linelength - 3, ' '));
                // The sign comes from the processJson response, not from the fetched document.
                result.AppendLine("ФП:" + $"{lastTicket["fiscalParams"]["fiscalDocumentSign"]}".PadLeft(linelength - 3, ' '));
            }
            catch (Exception)
            {

            }

            return result.ToString();
        }

        /// <summary>
        /// Splits str into consecutive chunks of chunkSize characters, with a shorter last chunk:
        /// 70 characters at width 32 give 32, 32 and 6. An empty string yields nothing, and
        /// chunkSize must be positive or i never advances.
        /// </summary>
        private IEnumerable<string> wrapString(string str, int chunkSize)
        {
            for (int i = 0; i < str.Length; i += chunkSize)
                yield return str.Substring(i, Math.Min(chunkSize, str.Length - i));
        }

        /// <summary>
        /// Maps an item code to a label. Codes 12, 16, 28, 29 and any code above 33 fall to the
        /// default, which prints the code after a generic label.
        /// </summary>
        private string getRowType(int code)
        {
            switch (code)
            {
                case 1:
                    return "товар";
                case 2:
                    return "подакцизный товар";
                case 3:
                    return "работа";
                case 4:
                    return "услуга";
                case 5:
                    return "ставка азартной игры";
                case 6:
                    return "выигрыш азартной игры";
                case 7:
                    return "лотерейный билет";
                case 8:
                    return "выигрыш лотереи";
                case 9:
                    return "предоставление результатов интеллектуальной деятельности";
                case 10:
                    return "платеж";
                case 11:
                    return "агентское вознаграждение";
                case 13:
                    return "иной предмет расчета";
                case 14:
                    return "имущественное право";
                case 15:
                    return "внереализационный доход";
                case 17:
                    return "торговый сбор";
                case 18:
                    return "курортный сбор";
                case 19:
                    return "залог";
                case 20:
                    return "расход";
                case 21:
                    return "взносы на ОПС ИП";
                case 22:
                    return "взносы на ОПС";
                case 23:
                    return "взносы на ОМС ИП";
                case 24:
                    return "взносы на ОМС";
                case 25:
                    return "взносы на ОСС";
                case 26:
                    return "платеж казино";
                case 27:
                    return "выдача денежных средств";
                case 30:
                    return "подакцизный товар, не имеющий код маркировки";
                case 31:
                    return "подакцизный товар, имеющий код маркировки";
                case 32:
                    return "товар, не имеющий код маркировки";
                case 33:
                    return "товар, имеющий код маркировки";
                default:
                    return "ПРЕДМЕТ РАСЧЕТА " + code;
            }
        }

        /// <summary>
        /// Codes 1 to 7 have labels; any other code is printed after a generic label.
        /// </summary>
        private string getPaymentType(int code)
        {
            switch (code)
            {
                case 1:
                    return "Предоплата 100%";
                case 2:
                    return "Предоплата";
                case 3:
                    return "Аванс";
                case 4:
                    return "Полный расчет";
                case 5:
                    return "Частичный расчет и кредит";
                case 6:
                    return "Передача в кредит";
                case 7:
                    return "Оплата кредита";
                default:
                    return "СПОСОБ РАСЧЕТА " + code;
            }
        }

        /// <summary>
        /// Only codes 1 and 2 have labels; other receipt codes are printed after a generic label.
        /// </summary>
        private string getTicketType(int code)
        {
            switch (code)
            {
                case 1:
                    return "ПРИХОД";
                case 2:
                    return "ВОЗВРАТ ПРИХОДА";
                default:
                    return "ЧЕК " + code;
            }
        }

        /// <summary>
        /// Closes and destroys the driver handle. No method may be called afterwards, because each
        /// one uses fptr without recreating it.
        /// </summary>
        public void Dispose()
        {
            fptr.close();
            fptr.destroy();
        }

        /// <summary>
        /// Saves a new domain for this device's serial to both the settings file and Configuration,
        /// and updates the field. If the device cannot be opened, it returns silently without
        /// saving.
        /// </summary>
        public void setDomain(string address)
        {
            fptr.open();
            if (!fptr.isOpened())
            {
                return;
            }

            fptr.beep();
            fptr.beep();
            fptr.beep();
            fptr.setParam(65587, 16);
            fptr.queryData();
            string sn = fptr.getParamString(65559);

            SettingsHelpers.AddOrUpdateAppSetting("devices:sn" + sn + ":domain", address);
            domain = Configuration["devices:sn" + sn + ":domain"] = address;

            if (!EoT) fptr.close();
        }
    }

    // Явный класс исключения.
    public class AtolDeviceNotConnectedException : Exception
    {
        /// <summary>
        /// Carries no message. It is thrown when the device cannot be opened or, in Print, when the
        /// status check fails.
        /// </summary>
        public AtolDeviceNotConnectedException()
            : base() { }
    }

    /// <summary>
    /// Thrown by Print when validateJson rejects the task; the message is the driver's error code
    /// and description separated by a space.
    /// </summary>
    public class AtolJsonTaskValidationException : Exception
    {
        public AtolJsonTaskValidationException(string msg)
            : base(msg)
        { }
    }

    /// <summary>
    /// Thrown by Print when processJson fails, with the same message format as the validation
    /// exception.
    /// </summary>
    public class AtolJsonTaskProcessException : Exception
    {
        public AtolJsonTaskProcessException(string msg)
            : base(msg)
        { }
    }

}

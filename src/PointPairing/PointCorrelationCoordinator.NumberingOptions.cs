/*
 * Collects point-correlation settings from the user on the AutoCAD command line.
 * SelectPointNumberingOption offers three numbering modes: Auto, Custom and Preserve. It prefills
 * the prompt from the ModelRegistry values of an earlier run and returns the choice to the caller
 * through ref parameters, saving it to ModelRegistry.LastUsedOptions for the next call.
 * SelectCorrelationOptions chooses a chain of prompts from the command name and two flags, each
 * prompt with its own hard-coded default and sign limits, and echoes each accepted value through
 * Editor.WriteMessage. Both methods need an Editor from the running command.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PointPairing.PointCorrelationModels;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using Log = Proc_Data.Log;

namespace PointPairing
{
    public partial class PointCorrelationCoordinator
    {
        // Вспомогательный метод для выбора опции нумерации точек
        private void SelectPointNumberingOption(Editor ed, ref PointNumberingOption pointNumberingOption, ref int startNumber)
        {
            // The ref arguments serve as both input and output. They change only after an accepted
            // keyword prompt, so a cancelled prompt leaves the caller's values as they were passed
            // in. An exception anywhere in this block resets them to AutoRenumber with start
            // number 1.
            try
            {
                // Earlier choices are read from ModelRegistry, with "Auto" and 1 as fallbacks, and
                // become the defaults the user can accept with Enter.
                string lastOption = ModelRegistry.GetOption<string>("PointNumberingOption", "Auto");
                int lastStartNumber = ModelRegistry.GetOption<int>("StartNumber", 1);

                // Запрос опции нумерации точек
                PromptKeywordOptions pkoNumbering = new PromptKeywordOptions("");
                // The keyword spellings must match the string comparisons below: "Preserve" and
                // "Custom" are tested explicitly, and any other accepted result falls to the Auto
                // branch.
                pkoNumbering.Keywords.Add("Auto");
                pkoNumbering.Keywords.Add("Custom");
                pkoNumbering.Keywords.Add("Preserve");
                // The default keyword is the last stored option, so repeating an earlier choice
                // takes only Enter.
                pkoNumbering.Keywords.Default = lastOption;
                pkoNumbering.AllowNone = false;

                PromptResult pkrNumbering = ed.GetKeywords(pkoNumbering);
                // Any status other than OK, such as a cancel, skips every assignment, the stored
                // options and the log entry.
                if (pkrNumbering.Status == PromptStatus.OK)
                {
                    string numberingOption = pkrNumbering.StringResult;

                    // Preserve keeps the point numbers from the reference file and leaves
                    // startNumber untouched.
                    if (numberingOption == "Preserve")
                    {
                        pointNumberingOption = PointNumberingOption.PreserveReferenceIds;
                        ed.WriteMessage("\nИспользуются номера точек из файла сопровождения.");
                        ModelRegistry.LastUsedOptions["PointNumberingOption"] = "Preserve";
                    }
                    else if (numberingOption == "Custom")
                    {
                        pointNumberingOption = PointNumberingOption.CustomStartNumber;

                        // Запрос начального номера для пользовательской нумерации
                        PromptIntegerOptions pioStartNumber = new PromptIntegerOptions("\nВведите начальный номер для точек: ");
                        // The start prompt defaults to the last stored start number. For example,
                        // a stored 100 lets Enter give 100, which is then stored again together
                        // with the Custom keyword.
                        pioStartNumber.DefaultValue = lastStartNumber;
                        pioStartNumber.UseDefaultValue = true;
                        // Negative start numbers are rejected by the prompt itself, before any
                        // value reaches this code.
                        pioStartNumber.AllowNegative = false;

                        PromptIntegerResult pirStartNumber = ed.GetInteger(pioStartNumber);
                        if (pirStartNumber.Status == PromptStatus.OK)
                        {
                            startNumber = pirStartNumber.Value;
                            ed.WriteMessage($"\nБудет использован пользовательский номер, начиная с {startNumber}.");

                            // The mode and the start number are written back together only after
                            // the integer prompt succeeds, so the next call prefills both.
                            ModelRegistry.LastUsedOptions["PointNumberingOption"] = "Custom";
                            ModelRegistry.LastUsedOptions["StartNumber"] = startNumber;
                        }
                    }
                    else // "Auto"
                    {
                        // Auto does not touch startNumber. Any StartNumber already stored stays in
                        // the registry and is offered again on a later Custom run.
                        pointNumberingOption = PointNumberingOption.AutoRenumber;
                        ed.WriteMessage("\nБудет использована автоматическая нумерация (с 1).");
                        ModelRegistry.LastUsedOptions["PointNumberingOption"] = "Auto";
                    }

                    // The chosen mode is logged under the PointNumbering category, only on the
                    // accepted-keyword path.
                    Log.Info($"Выбрана опция нумерации точек: {pointNumberingOption}", "PointNumbering");
                }
            }
            catch (System.Exception ex)
            {
                // A null editor fails at the first prompt and lands here, as does any other
                // exception. The handler logs the error and then resets both ref values to the
                // Auto defaults, so the caller continues with a usable mode.
                Log.Error($"Ошибка при выборе опции нумерации: {ex.Message}", "PointNumbering");
                // Значения по умолчанию
                pointNumberingOption = PointNumberingOption.AutoRenumber;
                startNumber = 1;
                // The null-conditional call keeps the handler from throwing again when ed itself
                // was the cause of the exception.
                ed?.WriteMessage($"\nОшибка при выборе опции нумерации: {ex.Message}. Используется автоматическая нумерация.");
            }
        }
        /// <summary>
        /// "MEASURESTYLE" and "SCOR" get the long sequence of prompts, "SUPER" and "SIMPLE" get a
        /// single error prompt, and any other name produces no prompt at all. The two flags are
        /// read only on the long branch. Each prompt runs on its own: a cancelled one does not stop
        /// the next, and its value is simply not echoed.
        /// </summary>
        private void SelectCorrelationOptions(Editor ed, string commandName, bool includeVectorOptions, bool includeRotationOptions)
        {
            // Параметры ограничения
            if (commandName == "MEASURESTYLE" || commandName == "SCOR")
            {
                // Запрос параметров стиля измерений
                string prompt = commandName == "MEASURESTYLE" ? "\nВведите значение стилизации измерений: " : "\nВведите значение автоматической коррекции: ";

                // Both commands share this prompt, which differs only in its text. The default is
                // 0.01, and with zero and negatives disallowed the value must be strictly
                // positive.
                PromptDoubleOptions pdoAccuracy = new PromptDoubleOptions(prompt);
                pdoAccuracy.DefaultValue = 0.01; // 1 см
                pdoAccuracy.UseDefaultValue = true;
                pdoAccuracy.AllowNegative = false;
                pdoAccuracy.AllowZero = false;
                PromptDoubleResult pdrAccuracy = ed.GetDouble(pdoAccuracy);


                if (pdrAccuracy.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\nВведено значение: {pdrAccuracy.Value}");
                }

                // Запрос допустимого отклонения угла
                PromptDoubleOptions pdoMaxAngle = new PromptDoubleOptions("\nВведите максимально допустимое отклонение угла (в градусах): ");
                // The angle tolerance defaults to 0.85 degrees and must also be strictly positive.
                pdoMaxAngle.DefaultValue = 0.85;
                pdoMaxAngle.UseDefaultValue = true;
                pdoMaxAngle.AllowNegative = false;
                pdoMaxAngle.AllowZero = false;
                PromptDoubleResult pdrMaxAngle = ed.GetDouble(pdoMaxAngle);

                if (pdrMaxAngle.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\nМаксимальное отклонение угла: {pdrMaxAngle.Value}");
                }

                // Запрос дополнительных параметров
                PromptKeywordOptions pkoAdvanced = new PromptKeywordOptions("\nНастроить дополнительные параметры для пикетажа?");
                pkoAdvanced.Keywords.Add("Yes");
                pkoAdvanced.Keywords.Add("No");
                // "Yes" is the default, so pressing Enter opens the two extra polyline prompts
                // below.
                pkoAdvanced.Keywords.Default = "Yes";
                pkoAdvanced.AllowNone = false;
                PromptResult prAdvanced = ed.GetKeywords(pkoAdvanced);

                // The extra prompts appear only for an accepted "Yes". "No" or a cancel skips
                // straight to the vector or quality branch.
                if (prAdvanced.Status == PromptStatus.OK && prAdvanced.StringResult == "Yes")
                {
                    // Запрос минимальной длины ломанной
                    PromptDoubleOptions pdoMinLength = new PromptDoubleOptions("\nВведите минимальную длину ломанной для проверки: ");
                    // The minimum polyline length defaults to 0.001 and must be strictly positive.
                    pdoMinLength.DefaultValue = 0.001;
                    pdoMinLength.UseDefaultValue = true;
                    pdoMinLength.AllowNegative = false;
                    pdoMinLength.AllowZero = false;
                    PromptDoubleResult pdrMinLength = ed.GetDouble(pdoMinLength);

                    if (pdrMinLength.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nМинимальная длина ломанной: {pdrMinLength.Value}");
                    }

                    // Запрос метода проверки геометрии
                    PromptKeywordOptions pkoMethod = new PromptKeywordOptions("\nМетод проверки геометрии");
                    pkoMethod.Keywords.Add("Yes");
                    pkoMethod.Keywords.Add("No");
                    // This Yes/No method choice is only echoed back as the keyword text.
                    pkoMethod.Keywords.Default = "Yes";
                    pkoMethod.AllowNone = false;
                    PromptResult prMethod = ed.GetKeywords(pkoMethod);

                    if (prMethod.Status == PromptStatus.OK)
                        ed.WriteMessage($"\nВыбран метод проверки: {prMethod.StringResult}");
                }

                // includeVectorOptions chooses between the vectorization prompts and the
                // correlation-quality prompts; exactly one of the two branches runs.
                if (includeVectorOptions)
                {
                    // Запрос параметров векторизации
                    PromptIntegerOptions pioMaxRatio = new PromptIntegerOptions("\nВведите максимальное ослабление при векторизации: ");
                    // The vectorization ratio is a positive integer with a default of 3.
                    pioMaxRatio.DefaultValue = 3;
                    pioMaxRatio.UseDefaultValue = true;
                    pioMaxRatio.AllowNegative = false;
                    pioMaxRatio.AllowZero = false;
                    PromptIntegerResult pirMaxRatio = ed.GetInteger(pioMaxRatio);

                    if (pirMaxRatio.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nМаксимальное ослабление при векторизации: {pirMaxRatio.Value}");
                    }

                    // Only SCOR gets the question about using vectorization during correction.
                    // MEASURESTYLE with vector options skips it.
                    if (commandName == "SCOR")
                    {
                        PromptKeywordOptions pkoVectorCorrection = new PromptKeywordOptions("\nПрименять векторизацию при автоматической коррекции?");
                        pkoVectorCorrection.Keywords.Add("Yes");
                        pkoVectorCorrection.Keywords.Add("No");
                        pkoVectorCorrection.Keywords.Default = "Yes";
                        pkoVectorCorrection.AllowNone = false;
                        PromptResult prVectorCorrection = ed.GetKeywords(pkoVectorCorrection);

                        if (prVectorCorrection.Status == PromptStatus.OK)
                            ed.WriteMessage($"\nВекторизация при коррекции: {prVectorCorrection.StringResult}");
                    }
                }
                else
                {
                    // Запрос параметров качества корреляции
                    PromptIntegerOptions pioMinPoints = new PromptIntegerOptions("\nВведите минимальное количество точек для сопоставления: ");
                    // The quality branch asks three things in a fixed order: minimum point count
                    // (default 3), maximum offset error (default 0.3) and iteration limit (default
                    // 2). All three must be strictly positive.
                    pioMinPoints.DefaultValue = 3;
                    pioMinPoints.UseDefaultValue = true;
                    pioMinPoints.AllowNegative = false;
                    pioMinPoints.AllowZero = false;
                    PromptIntegerResult pirMinPoints = ed.GetInteger(pioMinPoints);

                    if (pirMinPoints.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nМинимальное количество точек: {pirMinPoints.Value}");
                    }

                    PromptDoubleOptions pdoMaxError = new PromptDoubleOptions("\nВведите максимальную ошибку смещения: ");
                    pdoMaxError.DefaultValue = 0.3;
                    pdoMaxError.UseDefaultValue = true;
                    pdoMaxError.AllowNegative = false;
                    pdoMaxError.AllowZero = false;
                    PromptDoubleResult pdrMaxError = ed.GetDouble(pdoMaxError);

                    if (pdrMaxError.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nМаксимальная ошибка смещения: {pdrMaxError.Value}");
                    }

                    PromptIntegerOptions pioIterations = new PromptIntegerOptions("\nВведите максимальное количество итераций: ");
                    pioIterations.DefaultValue = 2;
                    pioIterations.UseDefaultValue = true;
                    pioIterations.AllowNegative = false;
                    pioIterations.AllowZero = false;
                    PromptIntegerResult pirIterations = ed.GetInteger(pioIterations);

                    if (pirIterations.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nМаксимальное количество итераций: {pirIterations.Value}");
                    }
                }

                // Запрос опций поворота
                if (includeRotationOptions)
                {
                    // The rotation prompts follow either branch for both commands whenever
                    // includeRotationOptions is set. The step defaults to 0.1 degrees.
                    PromptDoubleOptions pdoRotationStep = new PromptDoubleOptions("\nВведите шаг угла поворота (в градусах): ");
                    pdoRotationStep.DefaultValue = 0.1;
                    pdoRotationStep.UseDefaultValue = true;
                    pdoRotationStep.AllowNegative = false;
                    pdoRotationStep.AllowZero = false;
                    PromptDoubleResult pdrRotationStep = ed.GetDouble(pdoRotationStep);

                    if (pdrRotationStep.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nШаг угла поворота: {pdrRotationStep.Value}");
                    }

                    PromptDoubleOptions pdoMaxRotation = new PromptDoubleOptions("\nВведите максимальное отклонение угла поворота (в градусах): ");
                    // The maximum rotation deviation defaults to 0.5 degrees and is strictly
                    // positive.
                    pdoMaxRotation.DefaultValue = 0.5;
                    pdoMaxRotation.UseDefaultValue = true;
                    pdoMaxRotation.AllowNegative = false;
                    pdoMaxRotation.AllowZero = false;
                    PromptDoubleResult pdrMaxRotation = ed.GetDouble(pdoMaxRotation);

                    if (pdrMaxRotation.Status == PromptStatus.OK)
                    {
                        // The echoed value is capped at 1.00 and printed with two decimals.
                        // Entering 2.5 shows 1.00 and entering 0.456 shows 0.46, while
                        // pdrMaxRotation.Value itself stays as typed.
                        double actualMaxRotation = Math.Min(pdrMaxRotation.Value, 1.00);
                        ed.WriteMessage($"\nМаксимальное отклонение угла поворота: {actualMaxRotation:0.00}");
                    }

                    PromptIntegerOptions pioMaxAttempts = new PromptIntegerOptions("\nВведите максимальное количество попыток для оптимизации поворота: ");
                    // Unlike the neighbouring prompts, AllowZero is not turned off here, and the
                    // default is 0.
                    pioMaxAttempts.DefaultValue = 0;
                    pioMaxAttempts.UseDefaultValue = true;
                    pioMaxAttempts.AllowNegative = false;
                    PromptIntegerResult pirMaxAttempts = ed.GetInteger(pioMaxAttempts);

                    if (pirMaxAttempts.Status == PromptStatus.OK)
                    {
                        // A count of 0 is shown as "Отключено", meaning disabled; any positive
                        // count is printed as the number itself.
                        string attemptsStatus = pirMaxAttempts.Value == 0 ? "Отключено" : pirMaxAttempts.Value.ToString();
                        ed.WriteMessage($"\nМаксимальное количество попыток для оптимизации поворота: {attemptsStatus}");
                    }

                    PromptKeywordOptions pkoExtended = new PromptKeywordOptions("\nВключить расширенную настройку параметров?");
                    pkoExtended.Keywords.Add("No");
                    pkoExtended.Keywords.Add("Yes");
                    // "No" is listed first and is the default, the reverse of the Yes-first order
                    // in the other Yes/No prompts.
                    pkoExtended.Keywords.Default = "No";
                    pkoExtended.AllowNone = false;
                    PromptResult prExtended = ed.GetKeywords(pkoExtended);

                    if (prExtended.Status == PromptStatus.OK)
                    {
                        ed.WriteMessage($"\nРасширенная настройка: {prExtended.StringResult}");

                        if (prExtended.Status == PromptStatus.OK && prExtended.StringResult == "Yes")
                        {
                            // This prompt is reached only through an accepted "Yes". The rotation
                            // penalty defaults to 2.0 and must be strictly positive.
                            PromptDoubleOptions pdoRotationPenalty = new PromptDoubleOptions("\nВведите штраф для угла поворота: ");
                            pdoRotationPenalty.DefaultValue = 2.0;
                            pdoRotationPenalty.UseDefaultValue = true;
                            pdoRotationPenalty.AllowNegative = false;
                            pdoRotationPenalty.AllowZero = false;
                            PromptDoubleResult pdrRotationPenalty = ed.GetDouble(pdoRotationPenalty);

                            if (pdrRotationPenalty.Status == PromptStatus.OK)
                                ed.WriteMessage($"\nВыберите метод штрафа для угла поворота: {pdrRotationPenalty.Value:0.00}");
                        }
                    }
                }
            }
            else if (commandName == "SUPER")
            {
                // Запрос точности совмещения
                PromptDoubleOptions pdoMaxError = new PromptDoubleOptions("\nВведите максимальную ошибку совмещения: ");
                // SUPER forbids only negative values and leaves AllowZero at its default, unlike
                // the long branch. The default error is 0.1.
                pdoMaxError.DefaultValue = 0.1;
                pdoMaxError.UseDefaultValue = true;
                pdoMaxError.AllowNegative = false;
                PromptDoubleResult pdrMaxError = ed.GetDouble(pdoMaxError);

                if (pdrMaxError.Status == PromptStatus.OK)
                    ed.WriteMessage($"\nМаксимальная ошибка корреляции: {pdrMaxError.Value}");
            }
            else if(commandName == "SIMPLE")
            {
                // Запрос точности корреляции
                PromptDoubleOptions pdoMaxError = new PromptDoubleOptions("\nВведите максимальную ошибку корреляции: ");
                // SIMPLE repeats the SUPER prompt with the same 0.1 default and sign limits; only
                // the prompt text differs.
                pdoMaxError.DefaultValue = 0.1;
                pdoMaxError.UseDefaultValue = true;
                pdoMaxError.AllowNegative = false;
                PromptDoubleResult pdrMaxError = ed.GetDouble(pdoMaxError);

                if (pdrMaxError.Status == PromptStatus.OK)
                    ed.WriteMessage($"\nМаксимальная ошибка корреляции: {pdrMaxError.Value}");
            }
        }
    }
}

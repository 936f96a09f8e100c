namespace Edm_EntityMappingGeneratedViews
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure.MappingViews;

    [GeneratedCode("Entity Framework Power Tools", "0.9.0.0")]
    internal sealed class ViewsForBaseEntitySets21cbad9250fc9ac60975353a326b87260f2b18dc0025e3c27fb9139596ec7af7 : DbMappingViewCache
    {
        public override string MappingHashValue
        {
            get { return "21cbad9250fc9ac60975353a326b87260f2b18dc0025e3c27fb9139596ec7af7"; }
        }
        
        public override DbMappingView GetView(System.Data.Entity.Core.Metadata.Edm.EntitySetBase extent)
        {
            if (extent == null)
            {
                throw new ArgumentNullException("extent");
            }
            var key = extent.EntityContainer.Name + "." + extent.Name;
            if (key == "GenericSettingsModelStoreContainer.GenericSettings")
            {
                return GetView0();
            }
            if (key == "AbstractGenericSettingsContext.GenericSettingSet")
            {
                return GetView1();
            }
            
            return null; // this projection was not pre-compiled using T4
        }

        private static DbMappingView GetView0()
        {
            return new DbMappingView(
@"
    SELECT VALUE -- Constructing GenericSettings
        [GenericSettingsModel.Store.GenericSettings](T2.GenericSettings_SettingKey, T2.GenericSettings_SettingType, T2.GenericSettings_BooleanValue, T2.GenericSettings_DateTimeValue, T2.GenericSettings_FloatValue, T2.GenericSettings_IntegerValue, T2.GenericSettings_MoneyValue, T2.GenericSettings_StringValue, T2.GenericSettings_GuidValue, T2.GenericSettings_BinaryValue, T2.GenericSettings_XmlValue)
    FROM (
        SELECT -- Constructing SettingType
            T1.GenericSettings_SettingKey, 
            CASE
                WHEN T1._from0 THEN 'B'
                WHEN T1._from1 THEN 'D'
                WHEN T1._from2 THEN 'F'
                WHEN T1._from3 THEN 'I'
                WHEN T1._from4 THEN 'M'
                WHEN T1._from5 THEN 'S'
                WHEN T1._from6 THEN 'G'
                WHEN T1._from7 THEN 'Y'
                ELSE 'X'
            END AS GenericSettings_SettingType, 
            T1.GenericSettings_BooleanValue, 
            T1.GenericSettings_DateTimeValue, 
            T1.GenericSettings_FloatValue, 
            T1.GenericSettings_IntegerValue, 
            T1.GenericSettings_MoneyValue, 
            T1.GenericSettings_StringValue, 
            T1.GenericSettings_GuidValue, 
            T1.GenericSettings_BinaryValue, 
            T1.GenericSettings_XmlValue
        FROM (
            SELECT 
                T.[Key] AS GenericSettings_SettingKey, 
                TREAT(T AS [GenericSettingsModel.BooleanSetting]).[Value] AS GenericSettings_BooleanValue, 
                TREAT(T AS [GenericSettingsModel.DateTimeSetting]).[Value] AS GenericSettings_DateTimeValue, 
                TREAT(T AS [GenericSettingsModel.FloatSetting]).[Value] AS GenericSettings_FloatValue, 
                TREAT(T AS [GenericSettingsModel.IntegerSetting]).[Value] AS GenericSettings_IntegerValue, 
                TREAT(T AS [GenericSettingsModel.MoneySetting]).[Value] AS GenericSettings_MoneyValue, 
                TREAT(T AS [GenericSettingsModel.StringSetting]).[Value] AS GenericSettings_StringValue, 
                TREAT(T AS [GenericSettingsModel.GuidSetting]).[Value] AS GenericSettings_GuidValue, 
                TREAT(T AS [GenericSettingsModel.BinarySetting]).[Value] AS GenericSettings_BinaryValue, 
                TREAT(T AS [GenericSettingsModel.XmlSetting]).[Value] AS GenericSettings_XmlValue, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.BooleanSetting]) THEN True ELSE False END AS _from0, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.DateTimeSetting]) THEN True ELSE False END AS _from1, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.FloatSetting]) THEN True ELSE False END AS _from2, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.IntegerSetting]) THEN True ELSE False END AS _from3, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.MoneySetting]) THEN True ELSE False END AS _from4, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.StringSetting]) THEN True ELSE False END AS _from5, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.GuidSetting]) THEN True ELSE False END AS _from6, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.BinarySetting]) THEN True ELSE False END AS _from7, 
                CASE WHEN T IS OF (ONLY [GenericSettingsModel.XmlSetting]) THEN True ELSE False END AS _from8, 
                True AS _from9
            FROM AbstractGenericSettingsContext.GenericSettingSet AS T
        ) AS T1
    ) AS T2");
        }
        private static DbMappingView GetView1()
        {
            return new DbMappingView(
@"
    SELECT VALUE -- Constructing GenericSettingSet
        CASE
            WHEN T1._from0 THEN [GenericSettingsModel.BooleanSetting](T1.GenericSetting_Key, T1.BooleanSetting_Value)
            WHEN T1._from1 THEN [GenericSettingsModel.DateTimeSetting](T1.GenericSetting_Key, T1.DateTimeSetting_Value)
            WHEN T1._from2 THEN [GenericSettingsModel.FloatSetting](T1.GenericSetting_Key, T1.FloatSetting_Value)
            WHEN T1._from3 THEN [GenericSettingsModel.IntegerSetting](T1.GenericSetting_Key, T1.IntegerSetting_Value)
            WHEN T1._from4 THEN [GenericSettingsModel.MoneySetting](T1.GenericSetting_Key, T1.MoneySetting_Value)
            WHEN T1._from5 THEN [GenericSettingsModel.StringSetting](T1.GenericSetting_Key, T1.StringSetting_Value)
            WHEN T1._from6 THEN [GenericSettingsModel.GuidSetting](T1.GenericSetting_Key, T1.GuidSetting_Value)
            WHEN T1._from7 THEN [GenericSettingsModel.BinarySetting](T1.GenericSetting_Key, T1.BinarySetting_Value)
            ELSE [GenericSettingsModel.XmlSetting](T1.GenericSetting_Key, T1.XmlSetting_Value)
        END
    FROM (
        SELECT 
            T.SettingKey AS GenericSetting_Key, 
            T.BooleanValue AS BooleanSetting_Value, 
            T.DateTimeValue AS DateTimeSetting_Value, 
            T.FloatValue AS FloatSetting_Value, 
            T.IntegerValue AS IntegerSetting_Value, 
            T.MoneyValue AS MoneySetting_Value, 
            T.StringValue AS StringSetting_Value, 
            T.GuidValue AS GuidSetting_Value, 
            T.BinaryValue AS BinarySetting_Value, 
            T.XmlValue AS XmlSetting_Value, 
            CASE WHEN T.SettingType = 'B' THEN True ELSE False END AS _from0, 
            CASE WHEN T.SettingType = 'D' THEN True ELSE False END AS _from1, 
            CASE WHEN T.SettingType = 'F' THEN True ELSE False END AS _from2, 
            CASE WHEN T.SettingType = 'I' THEN True ELSE False END AS _from3, 
            CASE WHEN T.SettingType = 'M' THEN True ELSE False END AS _from4, 
            CASE WHEN T.SettingType = 'S' THEN True ELSE False END AS _from5, 
            CASE WHEN T.SettingType = 'G' THEN True ELSE False END AS _from6, 
            CASE WHEN T.SettingType = 'Y' THEN True ELSE False END AS _from7, 
            CASE WHEN T.SettingType = 'X' THEN True ELSE False END AS _from8, 
            True AS _from9
        FROM GenericSettingsModelStoreContainer.GenericSettings AS T
        WHERE T.SettingType IN {'B', 'D', 'F', 'I', 'M', 'S', 'G', 'Y', 'X'}
    ) AS T1");
        }
    }
}

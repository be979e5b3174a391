<?xml version="1.0"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <!-- Copy everything -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <!-- 主工具栏 Start / 第二工具栏 StartAdd -->
      <itemData guid="489795c6-3145-4c78-b7b8-d929408f9e4f"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.ControlUI"
                enable="true"/>
      <itemData guid="462621a1-6549-4efe-9b53-35d64ffe1722"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.AddBar"
                enable="true"/>

      <!-- 功能泊坞窗 -->
      <itemData guid="1b6a3c74-b50f-48a6-9840-c90531636e5b"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelSelectSame"
                enable="true"/>
      <itemData guid="79229a4b-d296-4006-af67-7fbc640e1a15"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelUniformSize"
                enable="true"/>
      <itemData guid="be3d883b-78a8-41fb-a7ad-4ee2176d20e3"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelDimension"
                enable="true"/>
      <itemData guid="d4e6fe46-1d4b-4d7b-a15b-df5abf5ab259"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelUniformFont"
                enable="true"/>
      <itemData guid="a55b1a9d-7188-4610-84d8-d76a112b44dd"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelPerimeter"
                enable="true"/>
      <itemData guid="3e7dc38d-bd38-4d31-9c6d-eabe1dbb1eb1"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelAlignDistribute"
                enable="true"/>
      <itemData guid="a42b1983-6f5b-4913-bdb3-b7d1fc91f469"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelBatchExport"
                enable="true"/>
      <itemData guid="670f28d5-73a8-49f4-9261-1c9dc8c571c8"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelClosePath"
                enable="true"/>
      <itemData guid="80129df7-c10e-46bf-8b35-c9aeb4591afc"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelConvertToX4"
                enable="true"/>
      <itemData guid="1cf2d127-65ac-4092-bd0a-46178560c9e1"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelAdvancedProps"
                enable="true"/>
      <itemData guid="be7f1d48-e0c7-47fc-8b80-32258af76c23"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelQuote"
                enable="true"/>
      <itemData guid="dfebd375-741b-484b-ad55-deccef24fc1c"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelTextProcessor"
                enable="true"/>
      <itemData guid="fe075884-0140-4ee8-9fdd-01085cf581bf"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelAdvancedRotate"
                enable="true"/>
      <itemData guid="9966bb8d-9b74-4545-a7d5-0850804599d5"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelObjectFrame"
                enable="true"/>
      <itemData guid="7eddb086-9ae8-4655-ab3c-7a0f68b311dc"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.MarkPointPanel"
                enable="true"/>
      <itemData guid="4596f472-bab9-4c84-845d-2938204a42de"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QuickFillPanel"
                enable="true"/>
      <itemData guid="e05e90b6-54f6-4909-af84-f35105375fe4"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QuickFilletPanel"
                enable="true"/>
      <itemData guid="9f1076ad-dc05-4581-b66a-6b069a6681b7"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.BrowserPanel"
                enable="true"/>
      <itemData guid="24a65191-cf35-4c1f-8092-0b8e7ac1f6e8"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.TubePiercePanel"
                enable="true"/>
      <itemData guid="cabf43fb-c301-4236-8872-e64a33d6e39f"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelSprayColor"
                enable="true"/>
      <itemData guid="3c3819a5-74aa-44de-a404-e1acae703096"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.PanelQuickOps"
                enable="true"/>
      <itemData guid="a3843867-625d-4e6b-b025-d9f7e2569af2"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.CustomFunctionHost"
                enable="true"/>
      <itemData guid="e33eba80-b08c-3e39-ae02-0e96f89a4488"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QopsBitmapDocker"
                enable="true"/>
      <itemData guid="98c3006c-9710-8b3f-b49f-1200ebc384c3"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QopsColorDocker"
                enable="true"/>
      <itemData guid="3c1496b6-bea2-dc3a-86fa-5bf615fd3813"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QopsGroupDocker"
                enable="true"/>
      <itemData guid="e641b59a-173f-d63d-bc16-fdbe569d4d2f"
                type="wpfhost"
                hostedType="Addons\Start\Start.dll,Start.QopsObjectDocker"
                enable="true"/>

      <!--CUSTOM_ITEMS_BEGIN--><!--CUSTOM_ITEMS_END-->
      <!--FEATURE_ITEMS_BEGIN--><!--FEATURE_ITEMS_END-->
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <commandBarData guid="42dae6eb-36a5-429e-9683-830050b0ab79"
                      type="toolbar"
                      nonLocalizableName="Start"
                      userCaption="Start">
        <toolbar>
          <item guidRef="489795c6-3145-4c78-b7b8-d929408f9e4f"/>
        </toolbar>
      </commandBarData>

      <commandBarData guid="9a8b7c6d-5e4f-3a2b-1c0d-9e8f7a6b5c4d"
                      type="toolbar"
                      nonLocalizableName="StartAdd"
                      userCaption="StartAdd">
        <toolbar>
          <item guidRef="462621a1-6549-4efe-9b53-35d64ffe1722"/>
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <dockerData guid="fd794426-292d-4c06-a8bc-5394c9c6bf0d"
                  userCaption="选择相同" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="1b6a3c74-b50f-48a6-9840-c90531636e5b"/></container>
      </dockerData>
      <dockerData guid="d36b2c4e-16be-45e5-b49f-8403435052cf"
                  userCaption="统一尺寸" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="79229a4b-d296-4006-af67-7fbc640e1a15"/></container>
      </dockerData>
      <dockerData guid="c4d5e6f7-1111-4a22-b333-888899990000"
                  userCaption="尺寸标注" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="be3d883b-78a8-41fb-a7ad-4ee2176d20e3"/></container>
      </dockerData>
      <dockerData guid="5fc8f392-b39f-40ed-bec0-64ed2222929a"
                  userCaption="统一字体" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="d4e6fe46-1d4b-4d7b-a15b-df5abf5ab259"/></container>
      </dockerData>
      <dockerData guid="95a7fe45-968d-4aa7-950e-735b90855956"
                  userCaption="周长" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="a55b1a9d-7188-4610-84d8-d76a112b44dd"/></container>
      </dockerData>
      <dockerData guid="f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b"
                  userCaption="对齐与分布" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="3e7dc38d-bd38-4d31-9c6d-eabe1dbb1eb1"/></container>
      </dockerData>
      <dockerData guid="a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d"
                  userCaption="批量导出" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="a42b1983-6f5b-4913-bdb3-b7d1fc91f469"/></container>
      </dockerData>
      <dockerData guid="e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081"
                  userCaption="闭合路径" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="670f28d5-73a8-49f4-9261-1c9dc8c571c8"/></container>
      </dockerData>
      <dockerData guid="c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f"
                  userCaption="转为X4" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="80129df7-c10e-46bf-8b35-c9aeb4591afc"/></container>
      </dockerData>
      <dockerData guid="b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e"
                  userCaption="高级属性" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="1cf2d127-65ac-4092-bd0a-46178560c9e1"/></container>
      </dockerData>
      <dockerData guid="d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a"
                  userCaption="报价表格" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="be7f1d48-e0c7-47fc-8b80-32258af76c23"/></container>
      </dockerData>
      <dockerData guid="e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b"
                  userCaption="文本处理" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="dfebd375-741b-484b-ad55-deccef24fc1c"/></container>
      </dockerData>
      <dockerData guid="f8367221-c42d-4893-9ff9-ca95fad0ad48"
                  userCaption="高级旋转" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="fe075884-0140-4ee8-9fdd-01085cf581bf"/></container>
      </dockerData>
      <dockerData guid="d8e9f0a1-2b3c-4d5e-6f7a-8b9c0d1e2f3a"
                  userCaption="对象加框" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="9966bb8d-9b74-4545-a7d5-0850804599d5"/></container>
      </dockerData>
      <dockerData guid="e5f0a1b2-3c4d-5e6f-7a8b-9c0d1e2f3a4b"
                  userCaption="定位点" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="7eddb086-9ae8-4655-ab3c-7a0f68b311dc"/></container>
      </dockerData>
      <dockerData guid="b7c8d9e0-f1a2-4b3c-8d4e-5f6a7b8c9d0e"
                  userCaption="CAD样式填充" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="4596f472-bab9-4c84-845d-2938204a42de"/></container>
      </dockerData>
      <dockerData guid="95626dce-c859-4321-a594-a2b4184b4cfc"
                  userCaption="快速圆角" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="e05e90b6-54f6-4909-af84-f35105375fe4"/></container>
      </dockerData>
      <dockerData guid="c8f9e0d1-2a3b-4c5d-6e7f-8a9b0c1d2e3f"
                  userCaption="浏览器" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="9f1076ad-dc05-4581-b66a-6b069a6681b7"/></container>
      </dockerData>
      <dockerData guid="f2e3d4c5-b6a7-4809-9a1b-2c3d4e5f6071"
                  userCaption="字体穿管" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="24a65191-cf35-4c1f-8092-0b8e7ac1f6e8"/></container>
      </dockerData>
      <dockerData guid="ae573894-e38c-4c24-8787-78c519861edb"
                  userCaption="喷印校色" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="cabf43fb-c301-4236-8872-e64a33d6e39f"/></container>
      </dockerData>
      <dockerData guid="d1e2f3a4-5b6c-7d8e-9f0a-1b2c3d4e5f60"
                  userCaption="快捷操作" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="3c3819a5-74aa-44de-a404-e1acae703096"/></container>
      </dockerData>
      <dockerData guid="cf1a2b3c-4d5e-6f70-8a9b-c0d1e2f3a4b5"
                  userCaption="功能定制" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="a3843867-625d-4e6b-b025-d9f7e2569af2"/></container>
      </dockerData>
      <dockerData guid="618efe96-58e4-063c-a571-bb325dba8953"
                  userCaption="批量转换位图" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="e33eba80-b08c-3e39-ae02-0e96f89a4488"/></container>
      </dockerData>
      <dockerData guid="11c9575f-7de9-803c-8138-31a1b0406fbd"
                  userCaption="颜色转换" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="98c3006c-9710-8b3f-b49f-1200ebc384c3"/></container>
      </dockerData>
      <dockerData guid="999b5ad5-e594-a73b-81b8-6cd35169dd0e"
                  userCaption="批量群组" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="3c1496b6-bea2-dc3a-86fa-5bf615fd3813"/></container>
      </dockerData>
      <dockerData guid="718cd914-8cae-2a3e-8f2d-ee7ff2d3a497"
                  userCaption="对象转换" noPadding="true" wantReturn="true" focusStyle="noThrow">
        <container><item dock="fill" margin="0,0,0,0" guidRef="e641b59a-173f-d63d-bc16-fdbe569d4d2f"/></container>
      </dockerData>

      <!--CUSTOM_DOCKERS_BEGIN--><!--CUSTOM_DOCKERS_END-->
      <!--FEATURE_DOCKERS_BEGIN--><!--FEATURE_DOCKERS_END-->
    </xsl:copy>
  </xsl:template>

</xsl:stylesheet>
